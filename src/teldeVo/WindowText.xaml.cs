/*
 * Edits the TextBlock that is the first child of the owner's trgW panel: its text, font family,
 * colour, bold, italic, hidden state and a size kept as a string in its Tag. The constructor
 * copies the block's current values into the controls and only then sets Flag to 1, so change
 * events raised while loading write nothing back. Each edit handler ends in SetGo, which pushes
 * the controls onto the block and calls owner.timer1_Start. Colour is picked in a WindowCol dialog
 * that exchanges the brush through owner.ReceiveBrush.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;

namespace teldeVo
{
	public partial class WindowText : Window
	{
		private MainWindow owner;
		/// <summary>
		/// Stays 0 during construction and is 1 afterwards; SetGo does nothing while it is 0.
		/// </summary>
		private int Flag;
		private System.Windows.Controls.TextBlock trgTB;
		private WindowCol winC;

		public WindowText(MainWindow mw)
		{
			this.InitializeComponent();
			//最大化ボタンを使用不可に設定
			this.ResizeMode = System.Windows.ResizeMode.NoResize;

			this.owner = mw;
			this.trgTB = (System.Windows.Controls.TextBlock)owner.trgW.Children[0];
			this.tx0.Text = this.trgTB.Text;
			this.cb0.ItemsSource = owner.fontLst;
			this.cb0.SelectedItem = this.trgTB.FontFamily.ToString();
			this.cbS.IsEditable = true;
			this.cbS.ItemsSource = new string[]{"自動"
				, "6", "7", "8", "9", "10", "11", "12", "14", "16", "18", "20"
				, "22", "24", "26", "28", "36", "48", "72"};

			// A null or non-numeric Tag shows the first list entry, meaning no fixed size.
			if(this.trgTB.Tag != null){
				double d = 0;
				if(double.TryParse(trgTB.Tag.ToString(), out d)){
					this.cbS.Text = d.ToString();
				}else{
					this.cbS.Text = "自動";
				}
			}else{
				this.cbS.Text = "自動";
			}
			this.buC.Background = this.trgTB.Foreground;
			owner.Button_Background_Change(this.buC);
			this.cbB.IsChecked = this.trgTB.FontWeight != FontWeights.Normal;
			this.cbI.IsChecked = this.trgTB.FontStyle != FontStyles.Normal;
			this.cbT.IsChecked = (trgTB.Visibility == Visibility.Hidden);
			// The info text is shown only while the block is hidden.
			this.tbInfo.Visibility = (cbT.IsChecked??false)?Visibility.Visible:Visibility.Collapsed;
			this.tx0.Focus();
			this.tx0.CaretIndex = this.tx0.Text.Length;
			this.Flag = 1;
		}
		
		void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if(e.Key == Key.Escape){this.Close();}
		}
		
		void Window_Closed(object sender, EventArgs e)
		{
			if(this.winC != null){this.winC.Close();}
		}
		
		void SetGo(){
			if(this.Flag == 0){return;}
			this.trgTB.Text = this.tx0.Text;
			if(this.cb0.SelectedItem != null){this.trgTB.FontFamily = new FontFamily(this.cb0.SelectedItem.ToString());}
			this.trgTB.Foreground = this.buC.Background;
			// Only false gives Normal, so a null IsChecked counts as bold; the italic test below
			// works the same way.
			if(this.cbB.IsChecked == false){
				this.trgTB.FontWeight = FontWeights.Normal;
			}else{
				this.trgTB.FontWeight = FontWeights.Bold;
			}
			if(this.cbI.IsChecked == false){
				this.trgTB.FontStyle = FontStyles.Normal;
			}else{
				this.trgTB.FontStyle = FontStyles.Italic;
			}
			owner.timer1_Start();
		}
		
		void buC_Click(object sender, RoutedEventArgs e)
		{
			// The dialog reads and replaces ReceiveBrush, so the button takes whatever brush the
			// owner holds once the dialog closes.
			owner.ReceiveBrush = this.buC.Background;
			winC = new WindowCol(owner);
			winC.ShowDialog();
			this.buC.Background = owner.ReceiveBrush;
			owner.Button_Background_Change(this.buC);
			this.SetGo();
		}
		
		void tx0_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			SetGo();
		}
		
		void cb0_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			SetGo();
		}
		
		void cbB_Checked(object sender, RoutedEventArgs e)
		{
			SetGo();
		}
		
		void cbI_Checked(object sender, RoutedEventArgs e)
		{
			SetGo();
		}
		
		void cbT_Checked(object sender, RoutedEventArgs e)
		{
			// A null IsChecked falls to the else branch and makes the block visible.
			if(cbT.IsChecked == true){
				this.trgTB.Visibility = Visibility.Hidden;
				this.tbInfo.Visibility = Visibility.Visible;
			}else{
				this.trgTB.Visibility = Visibility.Visible;
				this.tbInfo.Visibility = Visibility.Collapsed;
			}
			SetGo();
		}
		
		void cbS_KeyUp(object sender, KeyEventArgs e)
		{
			double d = 0;
			// Typing "14" stores Tag "14"; any non-numeric text, including the first list entry,
			// clears Tag to null.
			if(double.TryParse(this.cbS.Text, out d)){
				this.trgTB.Tag = d.ToString();
			}else{
				this.trgTB.Tag = null;
			}
			SetGo();
		}
		
		void cbS_DropDownClosed(object sender, EventArgs e)
		{
			double d = 0;
			if(double.TryParse(this.cbS.Text, out d)){
				this.trgTB.Tag = d.ToString();
			}else{
				this.trgTB.Tag = null;
			}
			SetGo();
		}
		
		void buR_Click(object sender, RoutedEventArgs e)
		{
			this.owner.trgW_SubMenu();
		}
	}
}
