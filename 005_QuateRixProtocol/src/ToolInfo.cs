/*
 * Holds one tool's name, description and schema text, all set together by the constructor.
 */
namespace QuateRix.Protocol
{
    public sealed class ToolInfo
    {
        public string Name;
        public string Description;
        public string Schema;

        public ToolInfo(string name, string description, string schema)
        {
            Name = name;
            Description = description;
            Schema = schema;
        }
    }
}
