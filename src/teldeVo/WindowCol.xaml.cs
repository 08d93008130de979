/*
 * Shows a fixed-size grid of color buttons built from the owner's colLst and lets the user pick
 * one. The chosen color is passed back through the owner's ReceiveBrush. The caller sets
 * ReceiveBrush before ShowDialog and reads it after the dialog returns. Clicking a button
 * overwrites ReceiveBrush. Pressing Escape closes the dialog without changing ReceiveBrush.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace teldeVo
{
    /// <summary>
    /// WindowCol.xaml の相互作用ロジック
    /// </summary>
    public partial class WindowCol : Window
    {
        private MainWindow owner;
        public WindowCol(MainWindow mw)
        {
            InitializeComponent();
            this.ResizeMode = ResizeMode.NoResize;

            owner = mw;

            SetColList();
        }

        // 色のリスト
        private void SetColList()
        {
            // Each button is a square one tenth of the window width. Columns wrap after nine (i
            // runs 0 to 8), so the tenth color lands in column 0, row 1. iX is zero and adds no
            // offset.
            double iLen = this.Width / 10;
            double iX = 0;
            double i = 0;
            double j = 0;
            Button bu;

            for (int iL = 0; iL < owner.colLst.Count; iL++)
            {
                bu = new Button();
                bu.Width = iLen; bu.Height = iLen;
                bu.HorizontalAlignment = HorizontalAlignment.Left;
                bu.VerticalAlignment = VerticalAlignment.Top;
                bu.Background = new SolidColorBrush(owner.colLst[iL]);

                // The last entry in colLst is labelled as transparent.
                if (iL == owner.colLst.Count - 1)
                {
                    bu.Content = "透明";
                }
                bu.Margin = new Thickness(i * iLen + iX, j * iLen + iX, 0, 0);

                // The button for the owner's current color gets a black border. Brushes are
                // matched by their string form, such as "#FF000000".
                if (bu.Background.ToString() == owner.ReceiveBrush.ToString())
                {
                    bu.BorderBrush = new SolidColorBrush(Colors.Black);
                }

                bu.Click += bu_Click;

                gd0.Children.Add(bu);
                i++;
                if (i > 8)
                {
                    i = 0; j++;
                }

            }

        }

        // ウィンドウのキー操作
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }

        // 色ボタン操作
        private void bu_Click(object sender, RoutedEventArgs e)
        {
            Button bu = (Button)sender;
            owner.ReceiveBrush = bu.Background;

            // Handlers are detached and every button is removed before closing. Removal runs from
            // the last index down, so deleting a child never shifts an index not yet visited.
            foreach (Button buX in gd0.Children)
            {
                buX.Click -= bu_Click;
            }

            for (int i = gd0.Children.Count - 1; i > -1; i--)
            {
                gd0.Children.Remove(gd0.Children[i]);
            }

            Close();

        }

    }
}
