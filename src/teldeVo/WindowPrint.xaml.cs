/*
 * Print dialog that sends the owner's CV1 visual to a chosen printer. It lists installed printers
 * with the system default preselected and offers 1 to 100 copies. On Print it builds a print
 * ticket whose paper size and orientation come from CV1's Tag, prints, and closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace teldeVo
{
    /// <summary>
    /// WindowPrint.xaml の相互作用ロジック
    /// </summary>
    public partial class WindowPrint : Window
    {
        // メインウィンドウのオブジェクト
        private MainWindow owner;

        public WindowPrint(MainWindow mw)
        {
            InitializeComponent();

            this.ResizeMode = ResizeMode.NoResize;

            owner = mw;

            // The paper-size controls are hidden because the size is derived from CV1's Tag in
            // PaperSize_Set.
            tb_Size.Visibility = Visibility.Collapsed;
            cb_Size.Visibility = Visibility.Collapsed;

            // Only the default queue's name is kept, for matching against the installed printer
            // names. The server and queue objects are disposed right away.
            System.Printing.LocalPrintServer print = new System.Printing.LocalPrintServer();
            System.Printing.PrintQueue defQueue = print.DefaultPrintQueue;
            string defPrName = defQueue.Name;
            defQueue.Dispose();
            print.Dispose();

            foreach (string s in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                cb_Printer.Items.Add(s);
                if (s == defPrName) cb_Printer.SelectedItem = s;
            }
            // If no installed printer matches the default name, the first printer in the list is
            // selected.
            if (cb_Printer.SelectedIndex == -1) cb_Printer.SelectedIndex = 0;

            // Items are the strings "1" to "100", so the int.Parse of the selection later always
            // has a number to read.
            for (int i = 1; i < 101; i++) cb_Copy.Items.Add(i.ToString());
            cb_Copy.SelectedIndex = 0;

        }


        // 印刷を行う
        private void bu_Print_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.PrintDialog printDialog = new System.Windows.Controls.PrintDialog();

            System.Printing.LocalPrintServer locServer = new System.Printing.LocalPrintServer();
            // The queue is looked up by the printer name currently selected in cb_Printer.
            printDialog.PrintQueue = locServer.GetPrintQueue(cb_Printer.SelectedItem.ToString());

            System.Printing.PrintTicket ticket = printDialog.PrintTicket;
            PaperSize_Set(ticket);
            ticket.CopyCount = int.Parse(cb_Copy.SelectedItem.ToString());

            // The window title is used as the print job description.
            printDialog.PrintVisual(owner.CV1, this.Title);
            printDialog.PrintQueue.Dispose();
            locServer.Dispose();

            this.Close();

        }

        // 用紙サイズの設定
        private void PaperSize_Set(System.Printing.PrintTicket ticket)
        {
            // Three spaces are appended so the split always yields a second element. For example,
            // "A4横" becomes "A4 横長   ", giving sA[0]="A4" and sA[1]="横長". Plain "A4" gives
            // sA[1]="".
            string[] sA = (owner.CV1.Tag.ToString().Replace("横", " 横長") + "   ").Split(' ');
            // Any name not matched by the switch falls back to A4.
            System.Printing.PageMediaSizeName pp = System.Printing.PageMediaSizeName.ISOA4;

            switch (sA[0])
            {
                case "A3": pp = System.Printing.PageMediaSizeName.ISOA3; break;
                case "A4": pp = System.Printing.PageMediaSizeName.ISOA4; break;
                case "A5": pp = System.Printing.PageMediaSizeName.ISOA5; break;
                case "A6": pp = System.Printing.PageMediaSizeName.ISOA6; break;
                case "B4": pp = System.Printing.PageMediaSizeName.JISB4; break;
                case "B5": pp = System.Printing.PageMediaSizeName.JISB5; break;
                case "B6": pp = System.Printing.PageMediaSizeName.JISB6; break;
                case "はがき": pp = System.Printing.PageMediaSizeName.JapanHagakiPostcard; break;
                case "L判": pp = System.Printing.PageMediaSizeName.JapanLPhoto; break;
                case "2L判": pp = System.Printing.PageMediaSizeName.Japan2LPhoto; break;
                case "名刺": pp = System.Printing.PageMediaSizeName.BusinessCard; break;
            }

            ticket.PageMediaSize = new System.Printing.PageMediaSize(pp);
            // Only the marker "横長" selects landscape; every other value prints portrait.
            if (sA[1] == "横長")
            {
                ticket.PageOrientation = System.Printing.PageOrientation.Landscape;
            }
            else
            {
                ticket.PageOrientation = System.Printing.PageOrientation.Portrait;
            }

        }

    }
}
