using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Data;

namespace CalmeFen
{
    /// <summary>
    /// Implements a simple wrapper for an ObservableCollection that makes a ListView
    /// (or any other ItemsControl) refresh its display when the source observable collection changes.
    /// </summary>
    /// <typeparam name="T">Item Type</typeparam>
    public class ViewableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Created on first read of View and then reused, so every binding to View shares one view
        /// and its sort, filter and current item.
        /// </summary>
        private ListCollectionView m_view;
        public ListCollectionView View
        {
            get
            {
                if (m_view == null)
                    m_view = new ListCollectionView(this);
                return m_view;
            }
        }

        /// <summary>
        /// The source items are copied in once; later changes to src are not reflected here.
        /// </summary>
        public ViewableCollection(IEnumerable<T> src) : base(src) { }
        public ViewableCollection(List<T> src) : base(src) { }
        public ViewableCollection() : base() { }
    }
}
