/*
 * Lists the configured locations in a dialog that can be dragged by its grid, and lets the user
 * pick one by changing the list selection or by clicking a row's radio button. Both paths go
 * through selectLocation. Picking the current route just closes the dialog. While connecting, a
 * pick is refused. While connected, the user is asked first. Otherwise the choice is saved.
 * toDisconnect records whether the user agreed to drop a live connection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using WpfApp.model;
using WpfApp.utils;

namespace WpfApp.pages
{
    /// <summary>
    /// LocationSelectionDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LocationSelectionDialog : Window
    {
        /// <summary>
        /// Set only in the connected case: true after Yes, false after No; in every other case it
        /// keeps its earlier value.
        /// </summary>
        public bool toDisconnect { get; set; }

        /// <summary>
        /// Fetched once at construction; its state field is read again each time a route is picked.
        /// </summary>
        private ConnState connState = ConnState.get();
        public LocationSelectionDialog()
        {
            InitializeComponent();
            InitUI();
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
        private void OnClosing(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }


        /// <summary>
        /// Wraps each configured location in a LocationBinding, in list order; an empty locations
        /// list gives an empty route list.
        /// </summary>
        private void InitUI()
        {
            List<Location> locations = ConfigUtil.locationWrapper.locations;
            List<LocationBinding> list = new List<LocationBinding>();
            foreach(Location location in locations)
            {
                LocationBinding binding = new LocationBinding(location);
                list.Add(binding);
            }

            this.routeselection.ItemsSource = list;
        }

        private void Routeselection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LogUtil.Log("RouteSelection_Changed");
            // The cast relies on every item being a LocationBinding, as InitUI sets up.
            LocationBinding binding = (LocationBinding)this.routeselection.SelectedItem;
            selectLocation(binding);
        }

        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            LogUtil.Log("Route RadioButton_Click");
            // Walks from the clicked radio button up to its list row so the row's bound
            // LocationBinding can be read.
            ListBoxItem listBoxItem = (ListBoxItem)routeselection.ContainerFromElement((RadioButton)sender);
            LocationBinding binding = (LocationBinding)listBoxItem.Content;
            selectLocation(binding);
        }

        private void selectLocation(LocationBinding binding) {
            LogUtil.Log("当前选择线路：" + binding.name);
            // Picking the route that is already selected closes the dialog without saving and
            // leaves toDisconnect untouched.
            if (binding.location.Equals(ConfigUtil.getLoctionSelected())) {
                this.Close();
                return;
            }
            // Connecting blocks the change outright; connected asks first, and only a Yes goes on
            // to save the route.
            if (connState.state == ConnState.STATE_CONNECTING) {
                MessageBox.Show("正在连接，请稍后再试！");
                return;
            } else if (connState.state == ConnState.STATE_CONNECTED) {
                MessageBoxResult result = System.Windows.MessageBox.Show("是否断开连接，选择此路线？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    this.toDisconnect = true;
                } else {
                    this.toDisconnect = false;
                    return;
                }
            }
            // Reached for any other state, or after a Yes while connected, so the new route is
            // saved before the dialog closes.
            ConfigUtil.setLoctionSelected(binding.location);
            this.Close();
        }
    }
}
