/*
 * Shows the user's support tickets and lets them file a new one. Loading fetches the ticket list
 * with the stored username and token, parses it through ApiResult and binds it to the list view;
 * clicking a row opens the detail page for the selected ticket. Submitting posts the text with the
 * local log string, then reloads the list, with the shared loading indicator shown around each
 * request.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using WpfApp.http;
using WpfApp.model;
using WpfApp.utils;

namespace WpfApp.pages
{
    /// <summary>
    /// questions.xaml 的交互逻辑
    /// </summary>
    public partial class Questions : Page
    {

        public Questions()
        {
            InitializeComponent();

            // UpdateUI is async void, so the constructor returns once the request starts and the
            // list fills in when the response arrives.
            UpdateUI();
        }


        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private async void UpdateUI()
        {
            LoadingData.Visibility = Visibility.Visible;

            String json = await HttpUtil.ApiGetAsync(new FeedUrl("/api/ticket/listTicket.json")
                .add("username", ConfigUtil.Username)
                .add("token", ConfigUtil.Token)
                .url());

            // The indicator is hidden before parsing, so it also clears when the response turns
            // out to be a failure.
            LoadingData.Visibility = Visibility.Hidden;

            ApiResult<List<Ticket>> apiResult = new ApiResult<List<Ticket>>(json);
            if (!apiResult.isSuccess())
            {
                MessageBox.Show(apiResult.msg);
                return;
            }

            questions.ItemsSource = apiResult.data;
        }


        private void Questions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {


        }


        private void ListViewItem_MouseUp(object sender, MouseEventArgs e)
        {
            // SelectedItem is null when nothing is selected, and the check below then skips
            // navigation.
            Ticket questionItem = (Ticket)questions.SelectedItem;

            if (questionItem != null)
            {
                NavigationService.GetNavigationService(this).Navigate(new QuestionsDetail(questionItem));
            }
        }

        private async void SubmitNewTicket_Click(object sender, RoutedEventArgs e)
        {


            if (StringUtil.isBlank(content.Text)) {

                MessageBox.Show("请输入内容");
                return;
            }

            LoadingData.Visibility = Visibility.Visible;

            try
            {

                var log = LogUtil.GetLogString();

                ApiResult<List<Ticket>> apiResult = new ApiResult<List<Ticket>>(await HttpUtil.ApiPostAsync(new FeedUrl("/api/ticket/new.json")
                    .add("username", ConfigUtil.Username)
                    .add("token", ConfigUtil.Token)
                    .add("fromUser", "true")
                    .add("content", content.Text)
                    .add("log",log)
                    ));

                // Only the status is read; a return here still runs the finally block, so the
                // indicator is hidden.
                if (!apiResult.isSuccess())
                {
                    MessageBox.Show(apiResult.msg);
                    return;
                }

                content.Text = "";

                // The refresh is started but not awaited, so the success message can appear before
                // the list is reloaded.
                UpdateUI();

                MessageBox.Show("提交成功");
            }
            finally
            {
                LoadingData.Visibility = Visibility.Hidden;
            }
        }
    }

}
