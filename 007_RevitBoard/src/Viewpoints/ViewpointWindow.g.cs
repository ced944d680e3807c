namespace RevitBoard.Viewpoints
{
    /// <summary>
    ///     Logica di interazione per ViewpointWindow.xaml
    /// </summary>
    public partial class ViewpointWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        private sealed partial class cj
        {
            internal bool A(RevitBoard.Viewpoints.ViewpointWindow.RowVm row)
            {
                return row.Id == ya.Id;
            }
        }
        private sealed class ck
        {
            public string yb;
            public int yc;
            public ck()
            {
            }
            internal void A(RevitBoard.Viewpoints.Viewpoint viewpoint)
            {
                viewpoint.TableId = yb == "issues" ? null : yb;
                viewpoint.Number = yc;
            }
        }
        private sealed class cl
        {
            public RevitBoard.Viewpoints.ViewpointEntry yd;
            public cl()
            {
            }
            internal bool A(RevitBoard.Viewpoints.ViewpointWindow.RowVm row)
            {
                return row.Id == yd.Id;
            }
            internal bool A(RevitBoard.Viewpoints.ViewpointEntry item)
            {
                return item.Id == yd.Id;
            }
        }
        private sealed class cm
        {
            public RevitBoard.Viewpoints.ViewpointWindow.RowVm ye;
            public cm()
            {
            }
            internal void A()
            {
                ye.Refresh(ye.Entry, ye.Number, null);
            }
        }
        private sealed class cn
        {
            public RevitBoard.Viewpoints.ViewpointWindow.RowImage yf;
            public RevitBoard.Viewpoints.ViewpointWindow.RowVm yg;
            public cn()
            {
            }
            internal bool A(RevitBoard.Viewpoints.ViewpointWindow.RowVm row)
            {
                return row.ImageThumbs.Contains(yf);
            }
            internal RevitBoard.Ui.ViewerImage A(RevitBoard.Viewpoints.ViewpointWindow.RowImage picture)
            {
                RevitBoard.Viewpoints.ViewpointWindow.co loader = new RevitBoard.Viewpoints.ViewpointWindow.co();
                loader.yh = picture;
                RevitBoard.Ui.ViewerImage image = new RevitBoard.Ui.ViewerImage();
                image.Title = $"#{yg?.Entry.Data.Number:000}  {loader.yh.Name}";
                image.Load = new System.Func<System.Windows.Media.Imaging.BitmapSource>(loader.A);
                return image;
            }
        }
        private sealed class co
        {
            public RevitBoard.Viewpoints.ViewpointWindow.RowImage yh;
            public co()
            {
            }
            internal System.Windows.Media.Imaging.BitmapSource A()
            {
                return RevitBoard.Viewpoints.ViewpointWindow.LoadBitmap(RevitBoard.Viewpoints.ViewpointWindow.ReadBytes(yh.Path), 0) ?? yh.Source;
            }
        }
        private sealed class cp
        {
            public RevitBoard.Viewpoints.ViewpointWindow.RowImage yi;
            public cp()
            {
            }
            internal bool A(RevitBoard.Viewpoints.ViewpointWindow.RowVm row)
            {
                return row.ImageThumbs.Contains(yi);
            }
        }
        private sealed class cq
        {
            public RevitBoard.Viewpoints.ViewpointWindow yj;
            public RevitBoard.Viewpoints.ElementInfo yk;
            public cq()
            {
            }
            internal void A(string message)
            {
                yj.Notify(message ?? string.Concat("Element ", yk.Id, " selected in Revit."));
            }
        }
        private sealed class cr
        {
            public RevitBoard.Viewpoints.ViewpointWindow yl;
            public RevitBoard.Viewpoints.ViewpointWindow.RowVm ym;
            public cr()
            {
            }
            internal void A(string message)
            {
                yl.Notify(message ?? $"{ym.Entry.Data.Elements.Count} element(s) of row #{ym.Number} selected in Revit.");
            }
        }
        private sealed class cs
        {
            public RevitBoard.Viewpoints.ViewpointWindow yn;
            public RevitBoard.Viewpoints.ViewpointWindow.RowVm yo;
            public cs()
            {
            }
            internal void A(RevitBoard.Viewpoints.SelectionInfo selection)
            {
                RevitBoard.Viewpoints.ViewpointWindow.V update = new RevitBoard.Viewpoints.ViewpointWindow.V();
                update.yp = selection;
                if (update.yp.Error != null)
                {
                    yn.Notify(update.yp.Error);
                    return;
                }
                if (update.yp.Elements.Count == 0)
                {
                    yn.Notify("Nothing is selected in Revit: select the elements, then press  From selection  again.");
                    return;
                }
                yn.EditRow(yo, new System.Action<RevitBoard.Viewpoints.Viewpoint>(update.A));
                yn.Notify($"Row #{yo.Number}: {update.yp.Elements.Count} element(s) taken from the Revit selection.");
            }
        }
        private sealed class V
        {
            public RevitBoard.Viewpoints.SelectionInfo yp;
            public V()
            {
            }
            internal void A(RevitBoard.Viewpoints.Viewpoint viewpoint)
            {
                viewpoint.Elements = yp.Elements;
                if (!string.IsNullOrEmpty(yp.Level))
                {
                    viewpoint.Level = yp.Level;
                }
                if (!string.IsNullOrEmpty(yp.Location))
                {
                    viewpoint.Location = yp.Location;
                }
            }
        }
        private sealed class v
        {
            public RevitBoard.Viewpoints.ViewpointWindow.av yq;
            public v()
            {
            }
            internal bool A(System.Windows.Controls.DataGridColumn column)
            {
                return (object) column.Header == (object) yq;
            }
        }
        private sealed class W
        {
            public System.Windows.Controls.ContextMenu yr;
            public RevitBoard.Viewpoints.ViewpointWindow ys;
            public RevitBoard.Viewpoints.ViewpointWindow.RowVm yt;
            public System.Func<RevitBoard.Viewpoints.TableDef, bool> yu;
            public W()
            {
            }
            internal void A(string header, System.Action action, bool enabled = true)
            {
                RevitBoard.Viewpoints.ViewpointWindow.w handler = new RevitBoard.Viewpoints.ViewpointWindow.w();
                handler.yv = action;
                System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem();
                item.Header = header;
                item.IsEnabled = enabled;
                item.Click += new System.Windows.RoutedEventHandler(handler.A);
                yr.Items.Add(item);
            }
            internal void A()
            {
                ys.GoTo(yt.Entry);
            }
            internal void a()
            {
                byte[] picture = RevitBoard.Viewpoints.ViewpointWindow.ClipboardPicture();
                if (picture != null)
                {
                    ys.AddPicture(yt, picture);
                    return;
                }
                ys.Notify("No picture on the clipboard.");
            }
            internal void B()
            {
                ys.ShowTab("List");
                ys.rn.Text = "";
                ys.Select(yt.Id);
            }
            internal bool A(RevitBoard.Viewpoints.TableDef table)
            {
                return table.Id != ys.ow.Id;
            }
            internal void b()
            {
                if (System.Windows.MessageBox.Show(ys, $"Delete row #{yt.Number} (its viewpoint, pictures and comments) for everyone?\n\nIt is moved to Viewpoints\\.deleted.", "TormeTia", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.OK)
                {
                    return;
                }
                try
                {
                    ys.py.Delete(yt.Entry, ys.pt.EffectiveDisplayName);
                    ys.knownComments = ys.CountComments();
                    ys.FillList();
                    ys.Notify("Row deleted.");
                } catch (System.Exception ex)
                {
                    ys.Notify(string.Concat("Not deleted: ", ex.Message));
                }
            }
        }
        private sealed class w
        {
            public System.Action yv;
            public w()
            {
            }
            internal void A(object sender, System.Windows.RoutedEventArgs e)
            {
                yv.Invoke();
            }
        }
        private sealed class X
        {
            public RevitBoard.Viewpoints.TableDef yw;
            public RevitBoard.Viewpoints.ViewpointWindow.W yx;
            public X()
            {
            }
            internal void A(object sender, System.Windows.RoutedEventArgs e)
            {
                yx.ys.MoveToTable(yx.yt.Entry, yw.Id);
                yx.ys.FillList();
                yx.ys.Notify(string.Concat("Row moved to \"", yw.Name, "\"."));
            }
        }
    }
}
