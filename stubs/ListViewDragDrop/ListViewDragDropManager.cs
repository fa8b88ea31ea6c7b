// Stand-in for the ListView drag-and-drop manager that BriroFen's windows use, which no package
// registry here serves: the two constructors and the ListView property they call. Dragging a row
// and dropping it on another moves it there in the bound ObservableCollection; setting ListView to
// null detaches the manager until a list is set again; setting the list it holds changes nothing.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WPF.JoshSmith.ServiceProviders.UI
{
    public class ListViewDragDropManager<T> where T : class
    {
        private ListView lvList;
        private int iPressedIndex = -1;
        private Point ptPressed;

        public ListViewDragDropManager(ListView listView)
        {
            ListView = listView;
        }

        /// <summary>
        /// The window is taken as the callers give it; the list is all the manager needs.
        /// </summary>
        public ListViewDragDropManager(ListView listView, Window owner) : this(listView)
        {
        }

        public ListView ListView
        {
            get { return lvList; }
            set
            {
                if (value == lvList)
                    return; // the same list again keeps the row pressed on it
                if (lvList != null)
                {
                    lvList.PreviewMouseLeftButtonDown -= List_PreviewMouseLeftButtonDown;
                    lvList.PreviewMouseMove -= List_PreviewMouseMove;
                    lvList.DragOver -= List_DragOver;
                    lvList.Drop -= List_Drop;
                    lvList.AllowDrop = false;
                }
                lvList = value;
                iPressedIndex = -1;
                if (lvList != null)
                {
                    lvList.PreviewMouseLeftButtonDown += List_PreviewMouseLeftButtonDown;
                    lvList.PreviewMouseMove += List_PreviewMouseMove;
                    lvList.DragOver += List_DragOver;
                    lvList.Drop += List_Drop;
                    lvList.AllowDrop = true;
                }
            }
        }

        private int IndexUnder(object oSource)
        {
            ListViewItem lvi = oSource is DependencyObject d ? ItemsControl.ContainerFromElement(lvList, d) as ListViewItem : null;
            return lvi == null ? -1 : lvList.ItemContainerGenerator.IndexFromContainer(lvi);
        }

        private void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ptPressed = e.GetPosition(lvList);
            iPressedIndex = IndexUnder(e.OriginalSource);
        }

        private void List_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (iPressedIndex < 0 || e.LeftButton != MouseButtonState.Pressed)
                return;
            Vector vMoved = e.GetPosition(lvList) - ptPressed;
            if (Math.Abs(vMoved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(vMoved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            T tItem = lvList.Items[iPressedIndex] as T;
            iPressedIndex = -1;
            if (tItem != null)
                DragDrop.DoDragDrop(lvList, new DataObject(typeof(T), tItem), DragDropEffects.Move);
        }

        private void List_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(typeof(T)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void List_Drop(object sender, DragEventArgs e)
        {
            T tItem = e.Data.GetData(typeof(T)) as T;
            ObservableCollection<T> ocItems = lvList?.ItemsSource as ObservableCollection<T>;
            if (tItem == null || ocItems == null)
                return;
            int iFrom = ocItems.IndexOf(tItem);
            int iTo = IndexUnder(e.OriginalSource);
            if (iTo < 0)
                iTo = ocItems.Count - 1;
            if (iFrom >= 0 && iFrom != iTo)
                ocItems.Move(iFrom, iTo);
            e.Handled = true;
        }
    }
}
