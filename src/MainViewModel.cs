using System;
using System.Collections.ObjectModel;

namespace LandOWar
{
    public class MainViewModel
    {
        public MainViewModel()
        {
            this.Items = new ObservableCollection<ItemViewModel>();
        }

        /// <summary>
        /// A collection for ItemViewModel objects.
        /// </summary>
        public ObservableCollection<ItemViewModel> Items { get; private set; }

        public bool IsDataLoaded
        {
            get;
            private set;
        }

        /// <summary>
        /// Marks the view model as loaded; the items are filled by the pages that use them.
        /// </summary>
        public void LoadData()
        {
            this.IsDataLoaded = true;
        }
    }
}
