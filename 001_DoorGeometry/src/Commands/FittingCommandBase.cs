using TormeTia.Core.Fitting;
using App.Commands;

namespace Commands
{
	public abstract class FittingCommandBase : RevitCommandBase
	{
		/// <summary>
		/// Each subclass returns the one fitting kind its command selects.
		/// </summary>
		protected abstract MepKind GetFittingKind();
	}
}
