/*
 * Property editor for the one shape held in the owner's trgW container. The constructor fills the
 * option lists and reads the current child (rectangle, ellipse, polygon or line) into the
 * controls. It then sets Flag to 1, and from then on control events call SetGo, which writes the
 * values back onto that child. Choosing a new type in cb0 clears trgW and has the owner build a
 * fresh shape of that type. The stroke and fill buttons open WindowCol modally and exchange the
 * color through owner.ReceiveBrush.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace teldeVo
{
    /// <summary>
    /// WindowShape.xaml の相互作用ロジック
    /// </summary>
    public partial class WindowShape : Window
    {
        // メインウィンドウのオブジェクト
        private MainWindow owner;
        // コマンド動作判定
        private int Flag = 0;

        /// <summary>
        /// Typed references to trgW's child. The constructor sets only the one matching the child's
        /// type, and SetGo re-reads them from trgW before each use.
        /// </summary>
        private Rectangle trgRA;
        private Ellipse   trgEL;
        private Polygon   trgPG;
        private Line      trgLN;

        /// <summary>
        /// Kept so that Window_Closed can close a color picker that is still open.
        /// </summary>
        private WindowCol winC;

        public WindowShape(MainWindow wm)
        {
            InitializeComponent();

            this.ResizeMode = ResizeMode.NoResize;

            owner = wm;

            Control_Set();

            // Only the first child of trgW is edited. The shape type is chosen by comparing full
            // type-name strings.
            if (owner.trgW.Children.Count > 0)
            {
                // タイプ
                switch (owner.trgW.Children[0].GetType().ToString())
                {
                    case "System.Windows.Shapes.Rectangle":
                        //四角形の設定
                        trgRA = (Rectangle)owner.trgW.Children[0];
                        cb0.Text = "四角形";
                        cbS.Text = trgRA.StrokeThickness.ToString();
                        buC.Background = trgRA.Stroke;
                        buP.Background = trgRA.Fill;
                        owner.Button_Background_Change(buC);
                        owner.Button_Background_Change(buP);

                        // Fills the corner-radius list to fit this rectangle and selects its
                        // current radius.
                        cbR_Set();
                        break;

                    case "System.Windows.Shapes.Ellipse":
                        //円形の設定
                        trgEL = (Ellipse)owner.trgW.Children[0];
                        cb0.Text = "円形";
                        cbS.Text = trgEL.StrokeThickness.ToString();
                        buC.Background = trgEL.Stroke;
                        buP.Background = trgEL.Fill;
                        break;

                    case "System.Windows.Shapes.Polygon":
                        //polygonの設定
                        trgPG = (Polygon)owner.trgW.Children[0];
                        cbS.Text = trgPG.StrokeThickness.ToString();
                        buC.Background = trgPG.Stroke;
                        buP.Background = trgPG.Fill;
                        owner.Button_Background_Change(buC);
                        owner.Button_Background_Change(buP);

                        // The polygon Tag holds "vertices,ratio" for a star, such as "5,0.38",
                        // which sets cbV to 5 and cbH to 0.38. A first field of "0" marks an
                        // arrow.
                        string[] s = trgPG.Tag.ToString().Split(',');
                        if (s[0] != "0")
                        {
                            cbR.Text = "";
                            cbV.Text = s[0];
                            cbH.Text = s[1];

                            cb0.Text = "星形";

                        }
                        else
                        {
                            cb0.Text = "矢印";
                        }

                        break;

                    case "System.Windows.Shapes.Line":
                        trgLN = (Line)owner.trgW.Children[0];
                        cb0.Text = "線";
                        cbS.Text = trgLN.StrokeThickness.ToString();
                        buC.Background = trgLN.Stroke;
                        string s1 = trgLN.Tag.ToString();
                        // The line Tag holds four comma-separated flags, where "1" means checked.
                        // A tag shorter than five characters, such as "", is replaced with
                        // "0,0,0,0", leaving all four boxes unchecked.
                        if (s1.Length < 5) s1 = "0,0,0,0";

                        string[] s2 = s1.Split(',');
                        cbL0.IsChecked = (s2[0] == "1") ? true : false;
                        cbL1.IsChecked = (s2[1] == "1") ? true : false;
                        cbL2.IsChecked = (s2[2] == "1") ? true : false;
                        cbL3.IsChecked = (s2[3] == "1") ? true : false;

                        break;
                }

            }
            else
            {
                // With no shape to edit, the window closes at once. The return skips
                // Control_Visible and leaves Flag at 0.
                Close();
                return;
            }

            // タイプ変更
            Control_Visible();

            // Flag is raised last so that the control values set above, such as IsChecked on the
            // line boxes, cannot reach SetGo and rewrite the shape while it is still being loaded.
            Flag = 1;

        }

        // 値の設定
        private void Control_Set()
        {
            // タイプ
            cb0.Items.Add("四角形"); cb0.Items.Add("円形"); cb0.Items.Add("星形"); cb0.Items.Add("矢印"); cb0.Items.Add("線"); 
            // 線種
            for (int i = 0; i < 37; i++) cbS.Items.Add(i.ToString()); cbS.SelectedItem = "1";
            // 頂点数
            for (int i = 3; i < 37; i++) cbV.Items.Add(i.ToString()); cbV.SelectedItem = "5";
            // 大きさ
            for (int i = 1; i < 10; i++) cbH.Items.Add((i / 10.0).ToString()); cbH.Items.Add("1.0");
            // The lists hold stroke widths 0 to 36 (default 1), vertex counts 3 to 36 (default 5),
            // and ratios 0.1 to 0.9 and 1.0, plus the extra entries 0.38 and 0.81. The ratio
            // default is 0.38.
            cbH.Items.Add("0.38"); cbH.Items.Add("0.81"); cbH.SelectedItem = "0.38";

            // 背景色
            buC.Background = new SolidColorBrush(Colors.Black);
            // These defaults are replaced by the constructor when an existing shape supplies its
            // own brushes.
            buP.Background = new SolidColorBrush(Colors.White);

        }

        // 四角形の角丸めを設定
        private void cbR_Set()
        {
            // Returns without change unless trgW holds a rectangle as its first child.
            if (owner.trgW.Children.Count < 1) return;
            if (owner.trgW.Children[0].GetType().ToString() != "System.Windows.Shapes.Rectangle") return;

            Rectangle rct = (Rectangle)owner.trgW.Children[0];
            int i, largeN;
            double W, H, rX, rY;

            W = rct.Width; H = rct.Height; rX = rct.RadiusX; rY = rct.RadiusY;
            cbR.Items.Clear();

            // The list runs from 0 to the largest of half the width, half the height, RadiusX and
            // RadiusY, each truncated to an integer. For example, W=120, H=80 and rX=70 give 60,
            // 40 and 70, so the items are "0" to "70". Including the radii keeps the current
            // radius in the list even when it exceeds half the size.
            largeN = (int)W / 2;
            if ((int)H / 2 > largeN) largeN = (int)H / 2;
            if ((int)rX > largeN) largeN = (int)rX;
            if ((int)rY > largeN) largeN = (int)rY;

            for (i = 0; i <= largeN; i++) cbR.Items.Add(i.ToString());

            // Selects the item whose text equals the current RadiusX, so a radius of 10 selects
            // "10".
            cbR.SelectedItem = rX.ToString();

        }

        // コンボボックスの種類ごとに、コントロールの表示をコントロールする
        private void Control_Visible()
        {
            // 塗りつぶし
            tbP.Visibility = Visibility.Collapsed; buP.Visibility = Visibility.Collapsed;

            // 四角形の角丸め
            tbR.Visibility = Visibility.Collapsed; cbR.Visibility = Visibility.Collapsed;

            // 星形のデータ
            tbV.Visibility = Visibility.Collapsed; cbV.Visibility = Visibility.Collapsed;
            tbH.Visibility = Visibility.Collapsed; cbH.Visibility = Visibility.Collapsed;
            
            // 線の書式
            gdL.Visibility = Visibility.Collapsed;

            // All optional controls were hidden above. The switch then shows the fill controls for
            // every closed shape, the corner radius for rectangles, vertex count and ratio for
            // stars, and the line-end grid for lines.
            switch (cb0.Text)
            {
                case "四角形":
                    tbP.Visibility = Visibility.Visible; buP.Visibility = Visibility.Visible;
                    tbR.Visibility = Visibility.Visible; cbR.Visibility = Visibility.Visible;
                    break;
                case "円形":
                    tbP.Visibility = Visibility.Visible; buP.Visibility = Visibility.Visible;
                    break;
                case "星形":
                    tbP.Visibility = Visibility.Visible; buP.Visibility = Visibility.Visible;
                    tbV.Visibility = Visibility.Visible; cbV.Visibility = Visibility.Visible;
                    tbH.Visibility = Visibility.Visible; cbH.Visibility = Visibility.Visible;
                    break;
                case "矢印":
                    tbP.Visibility = Visibility.Visible; buP.Visibility = Visibility.Visible;
                    break;
                case "線":
                    gdL.Visibility = Visibility.Visible;
                    // Moves the line options grid up to the row the corner-radius controls would
                    // occupy.
                    gdL.Margin = new Thickness(gdL.Margin.Left, tbR.Margin.Top, 0, 0);
                    break;
            }
        }

        // ウィンドウのキー操作
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        // ウィンドウを閉じた時の挙動
        private void Window_Closed(object sender, EventArgs e)
        {
            // Closes any color picker this window opened that is still open.
            if (winC != null) winC.Close();
        }

        // プルダウンを閉じた時、初期設定を行う
        private void cb0_DropDownClosed(object sender, EventArgs e)
        {
            // Runs whenever the dropdown closes. Reselecting the same type still rebuilds the
            // shape with its defaults.
            Type_Change();
        }

        // タイプを変更する処理
        public void Type_Change()
        {
            // The old child is removed before the owner adds the new one, so trgW keeps a single
            // child for SetGo and cbR_Set to read. Each new shape takes trgW's size, the current
            // stroke width, and the brushes as strings.
            owner.trgW.Children.Clear();
            switch (cb0.SelectedItem.ToString())
            {
                case "四角形":
                    owner.Add_rctW(owner.trgW, owner.trgW.Width, owner.trgW.Height, double.Parse(cbS.Text), buC.Background.ToString(), buP.Background.ToString(), 0, 0, 0);
                    // Called after the rectangle exists, since cbR_Set reads the new child's size
                    // and its zero radius.
                    cbR_Set();
                    break;
                case "円形":
                    owner.Add_ellW(owner.trgW, owner.trgW.Width, owner.trgW.Height, double.Parse(cbS.Text), buC.Background.ToString(), buP.Background.ToString(), 0);
                    break;
                case "星形":
                    owner.Add_starW(owner.trgW, owner.trgW.Width, owner.trgW.Height, double.Parse(cbS.Text), buC.Background.ToString(), buP.Background.ToString(), double.Parse(cbV.Text), double.Parse(cbH.Text), 0);
                    break;
                case "矢印":
                    owner.Add_arrowW(owner.trgW, owner.trgW.Width, owner.trgW.Height, double.Parse(cbS.Text), buC.Background.ToString(), buP.Background.ToString(), 0);
                    break;
                case "線":
                    owner.Add_lineW(owner.trgW, owner.trgW.Width, owner.trgW.Height, double.Parse(cbS.Text), buC.Background.ToString(), 
                        (bool)cbL0.IsChecked, (bool)cbL1.IsChecked, (bool)cbL2.IsChecked, (bool)cbL3.IsChecked, 0);
                    break;
            }

            Control_Visible();
        }

        // 線の色
        private void buC_Click(object sender, RoutedEventArgs e)
        {
            // ReceiveBrush is seeded with the current color so the picker can mark it. If the
            // picker is closed with Escape, the same brush is read back and the color is
            // unchanged.
            owner.ReceiveBrush = buC.Background;

            winC = new WindowCol(owner);
            winC.ShowDialog();

            buC.Background = owner.ReceiveBrush;
            owner.Button_Background_Change(buC);
            SetGo();

        }

        // 塗りつぶしの色
        private void buP_Click(object sender, RoutedEventArgs e)
        {
            owner.ReceiveBrush = buP.Background;

            winC = new WindowCol(owner);
            winC.ShowDialog();

            buP.Background = owner.ReceiveBrush;
            owner.Button_Background_Change(buP);
            SetGo();
        }

        // 各コントロールが変更された時の挙動を制御する
        private void cb_DropDownClosed(object sender, EventArgs e)
        {
            SetGo();
        }

        // チェックボックスが変更された時の挙動を制御する
        private void cbL_Checked(object sender, RoutedEventArgs e)
        {
            SetGo();
        }


        // 値の変更を要素に反映させる
        private void SetGo()
        {
            // Ignores control events until the constructor has loaded the shape into the controls.
            if (Flag == 0) return;

            switch (owner.trgW.Children[0].GetType().ToString())
            {
                // 四角形
                case "System.Windows.Shapes.Rectangle":
                    trgRA = (Rectangle)owner.trgW.Children[0];
                    trgRA.Stroke = buC.Background; trgRA.Fill = buP.Background; 
                    trgRA.StrokeThickness = double.Parse(cbS.Text);
                    // The one corner value sets both RadiusX and RadiusY, so corners stay
                    // circular.
                    trgRA.RadiusX = double.Parse(cbR.Text);
                    trgRA.RadiusY = double.Parse(cbR.Text);
                    break;

                // 円形
                case "System.Windows.Shapes.Ellipse":
                    trgEL = (Ellipse)owner.trgW.Children[0];
                    trgEL.Stroke = buC.Background; trgEL.Fill = buP.Background; 
                    trgEL.StrokeThickness = double.Parse(cbS.Text);
                    break;

                // ポリゴン
                case "System.Windows.Shapes.Polygon":
                    trgPG = (Polygon)owner.trgW.Children[0];
                    trgPG.Stroke = buC.Background; trgPG.Fill = buP.Background; 
                    trgPG.StrokeThickness = double.Parse(cbS.Text);
                    // Points are cleared and then regenerated by the owner from trgW's size, the
                    // current vertex count, ratio and stroke width.
                    trgPG.Points = null;

                    // Only the exact Tag "0,0" is treated as an arrow. Any other polygon is
                    // rebuilt as a star and re-tagged with the current values, for example
                    // "7,0.5".
                    if (trgPG.Tag.ToString() != "0,0")
                    {
                        trgPG.Points = owner.GetStarPointCollection(owner.trgW, double.Parse(cbV.Text), double.Parse(cbH.Text), 0, double.Parse(cbS.Text));
                        trgPG.Tag = cbV.Text + "," + cbH.Text;
                    }
                    else
                    {
                        trgPG.Points = owner.GetArrowPointCollection(owner.trgW, 0, double.Parse(cbS.Text));
                        trgPG.Tag = "0,0";
                    }
                    break;

                // ライン
                case "System.Windows.Shapes.Line":
                    // A line is not edited in place: the child is removed and the owner adds a new
                    // line built from the current width, color and four checkbox flags.
                    owner.trgW.Children.Clear();
                    owner.Add_lineW(owner.trgW, owner.trgW.Width, owner.trgW.Height, double.Parse(cbS.Text), buC.Background.ToString(),
                        (bool)cbL0.IsChecked, (bool)cbL1.IsChecked, (bool)cbL2.IsChecked, (bool)cbL3.IsChecked, 0);
                    break;
            }
        }

        private void buR_Click(object sender, RoutedEventArgs e)
        {
            // The owner's trgW_SubMenu handles this button.
            owner.trgW_SubMenu();
        }

        private void cb0_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void cb0_SelectionChanged_1()
        {

        }
    }
}
