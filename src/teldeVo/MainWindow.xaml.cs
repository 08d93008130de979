/*
 * A single-page layout editor: text, images, shapes and lines each live in a Grid wrapper on the
 * canvas CV1, and every size and position is kept in pixels at PperMM pixels per millimetre of the
 * chosen paper. The field trgW holds the selected wrapper. Mouse handlers on the wrappers and on
 * the GD_Cur handle move or resize it, trgW_Select redraws the red guides on the overlay canvas
 * CV_CurBase, and trgW_Size_Change rebuilds the wrapper's first child at its new size, often
 * deferred through timer1. Every per-element branch dispatches on the type name of a wrapper's
 * first child. Saving writes index.txt, with one fixed-length record per wrapper, into a
 * per-session temp folder that also holds copied image files, then zips that folder; opening
 * unzips into the same folder and replays each record through the constructors used for new
 * elements.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace teldeVo {
public partial class MainWindow : Window {
#region import
/// <summary>
/// GDI import used to release the HBITMAP handles that Bitmap.GetHbitmap creates in the button
/// hover code, once WPF has copied them into a BitmapSource.
/// </summary>
[DllImport("gdi32.dll")]
public static extern bool DeleteObject(IntPtr hObject);
#endregion

#region global variable
/// <summary>
/// Grab offset of the pointer inside the element being dragged; (-1,-1) means no drag is active,
/// and GD_Base_MouseMove then ignores movement.
/// </summary>
private Point drgP = new Point(-1, -1);
/// <summary>
/// Dialog currently shown; Window_Activated brings it back to the front, and it is set to null
/// again after each modal ShowDialog returns.
/// </summary>
private Window subW = null;
/// <summary>
/// Drag mode: 0 is idle, 1 moves the selected wrapper, 2 resizes it through the GD_Cur handle.
/// </summary>
private int drgP_Flag = 0;
public Brush ReceiveBrush { get; set; }
/// <summary>
/// White at alpha 1 rather than 0, so a wrapper painted with it still receives mouse hits over its
/// whole area; Button_Background_Change compares against its string form to spot the transparent
/// palette entry.
/// </summary>
private Color transparentCol = Color.FromArgb(1, 255, 255, 255);
/// <summary>
/// Wrapper remembered by Ctrl+C as a reference, not a clone; Ctrl+V clones it through trgW_Copy.
/// </summary>
private Grid CopyW = null;
/// <summary>
/// Deferred rebuild timer: the resize path starts it on each mouse move, and the first tick
/// rebuilds trgW and stops it.
/// </summary>
private DispatcherTimer timer1 = null;
/// <summary>
/// Pixels per millimetre; stored sizes are pixels, so A4 at 210 mm becomes 840 px wide, and
/// readouts divide by this value to show millimetres.
/// </summary>
private int PperMM = 4;
/// <summary>
/// Paper width and height in millimetres, A4 portrait until Set_CV1_Size changes them.
/// </summary>
private double PaperW = 210;
private double PaperH = 297;
/// <summary>
/// Display scale, stepped by menu_Zoom_Click from 1 up to about 2 and then back to 1.
/// </summary>
private double dZoom = 1;
/// <summary>
/// Font family names gathered and sorted by GetFontFamilies.
/// </summary>
public List<string> fontLst { get; set; }
/// <summary>
/// Palette built by SetColLst.
/// </summary>
public List<Color> colLst { get; set; }
#endregion

/// <summary>
/// Folder under the user's ApplicationData named after the executable's directory; each session's
/// temp folder is created inside it.
/// </summary>
private string dataFolder;
/// <summary>
/// Per-session working folder holding index.txt and copied images; it is the source and target of
/// the zip archive.
/// </summary>
private string tmpFolder;
private string indexFile;
/// <summary>
/// Round drag handle placed at the selected wrapper's bottom-right corner; dragging it resizes the
/// wrapper.
/// </summary>
private Grid GD_Cur = new Grid();
/// <summary>
/// RC_Cur outlines the selection, RC_CurH is a dashed band across the whole page at the selection's
/// height, and RC_CurV is a dashed band down the whole page at its width.
/// </summary>
private Rectangle RC_Cur = new Rectangle();
private Rectangle RC_CurH = new Rectangle();
private Rectangle RC_CurV = new Rectangle();
/// <summary>
/// Readouts for width, height and (left, top) position of the selection in millimetres.
/// </summary>
private TextBlock TB_trgW = new TextBlock();
private TextBlock TB_trgH = new TextBlock();
private TextBlock TB_trgP = new TextBlock();
/// <summary>
/// Selected wrapper, or null when nothing is selected; many methods read trgW.Children[0] directly,
/// so they may only run while a wrapper is selected.
/// </summary>
public Grid trgW = null;

public MainWindow(string[] args) {
}

public MainWindow() {
    // Controls from XAML must exist before the rest of the setup touches CV1, CV_CurBase and the
    // labels.
    InitializeComponent();
    tb0.Visibility = Visibility.Collapsed;
    CV1.AllowDrop = true;
    CV1.ClipToBounds = true;
    CV_CurBase.ClipToBounds = true;
    FileVersionInfo ve = FileVersionInfo.GetVersionInfo(typeof(App).Assembly.Location);
    // Major part plus the minor part padded to two digits, e.g. 1.5 becomes "Ver. 1.05".
    lbVer.Content = "Ver. " + ve.FileMajorPart.ToString() + "." + ve.FileMinorPart.ToString("00") + "     ";
    dataFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).Name;
    // Temp folder name is "tmp" followed by the start time down to hundredths of a second, giving
    // each session its own folder.
    tmpFolder = dataFolder + "\\tmp" + String.Format("{0:yyyy_MM_dd___HH_mm_ss_ff}", DateTime.Now);
    indexFile = tmpFolder + "\\index.txt";
    if(Directory.Exists(dataFolder) == false) {
        Directory.CreateDirectory(dataFolder);
    }
    tmpFolder_Clear();
    // The overlay parts are built once here and only repositioned afterwards by trgW_Select.
    Cur_Add();
    CV_CurBase.Visibility = Visibility.Collapsed;
    // Starts with an A4 page; the name "A4" goes into CV1.Tag and is written as the paper name on
    // save.
    Set_CV1_Size("210,297","A4");
    timer1 = new DispatcherTimer();
    timer1.Stop();
    // Single 0.1 s interval: timer1_Tick rebuilds and then stops the timer, so each start yields
    // one rebuild.
    timer1.Interval = TimeSpan.FromSeconds(0.1);
    timer1.Tick += new EventHandler(timer1_Tick);
    fontLst = GetFontFamilies();
    colLst = SetColLst();
}

private void Window_Loaded(object sender, RoutedEventArgs e) {
    // Element 0 is the program path, so element 1 is treated as a document to extract and load.
    string[] CMD = Environment.GetCommandLineArgs();
    if(CMD.Length > 1) {
        string file = CMD[1];
        tmp_Extract(file);
        indexFile_Load();
    }
}

private void Window_Closed(object sender, EventArgs e) {
    // The temp folder, with any copied images not saved into an archive, is deleted when the
    // window closes.
    tmpFolder_Clear();
}

private void Window_Activated(object sender, EventArgs e) {
    if(subW != null) {
        subW.Activate();
    }
}

private void Window_KeyDown(object sender, KeyEventArgs e) {
    // Only Ctrl combinations are handled; Ctrl+V points trgW at the remembered wrapper and clones
    // it, so every paste stacks a new copy at that wrapper's position.
    if(e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl)) {
        switch(e.Key)
        {
        case Key.C:
            if(trgW != null)
            {
                CopyW = trgW;
            }
            break;
        case Key.V:
            if(CopyW != null)
            {
                trgW = CopyW;
                trgW_Copy();
            }
            break;
        default:
            break;
        }
    }
}

#region ******** menu button event ********
private void menu_MouseEnter(object sender, MouseEventArgs e) {
    button_Enter_Sub(sender);
}

private void menu_MouseLeave(object sender, MouseEventArgs e) {
    button_Leave_Sub(sender);
}

private void button_GotFocus(object sender, RoutedEventArgs e) {
    button_Enter_Sub(sender);
}

private void button_LostFocus(object sender, RoutedEventArgs e) {
    button_Leave_Sub(sender);
}

/// <summary>
/// Hover look: reloads the button's image from the Assets resources named by its Tag and rewrites
/// each pixel's blue channel with integer math, so 0–127 becomes 0 and 128–255 becomes 128;
/// FromArgb with three values also makes every pixel opaque.
/// </summary>
private void button_Enter_Sub(object sender) {
    Button b = (Button)sender;
    string imgName = b.Tag.ToString();
    Uri uriImage = new Uri("Assets/" + imgName, UriKind.Relative);
    using (Stream istream = Application.GetResourceStream(uriImage).Stream)
    {
        System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(istream);
        for(int x = 0; x <  bmp.Width; x++) {
            for(int y = 0; y <  bmp.Height; y++) {
                System.Drawing.Color col = bmp.GetPixel(x,y);
                bmp.SetPixel(x,y,System.Drawing.Color.FromArgb(col.R, col.G, col.B / 128 * 128));
            }
        }
        // GetHbitmap allocates a GDI bitmap that CreateBitmapSourceFromHBitmap copies, which is
        // why DeleteObject can free the handle right after the brush is built.
        IntPtr huBMP = bmp.GetHbitmap();
        ImageBrush i = new ImageBrush();
        i.ImageSource = Imaging.CreateBitmapSourceFromHBitmap(huBMP, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        b.Background = i;
        DeleteObject(huBMP);
        bmp.Dispose();
    }
}

/// <summary>
/// Restores the button to its unmodified resource image, using the same HBITMAP conversion and
/// release as the hover version.
/// </summary>
private void button_Leave_Sub(object sender) {
    Button b = (Button)sender;
    string imgName = b.Tag.ToString();
    Uri uriImage = new Uri("Assets/" + imgName, UriKind.Relative);
    using (Stream istream = Application.GetResourceStream(uriImage).Stream)
    {
        System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(istream);
        IntPtr huBMP = bmp.GetHbitmap();
        ImageBrush i = new ImageBrush();
        i.ImageSource = Imaging.CreateBitmapSourceFromHBitmap(huBMP, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        b.Background = i;
        DeleteObject(huBMP);
        bmp.Dispose();
    }
}

/// <summary>
/// Copies a BitmapSource's pixels into a new 32-bit ARGB GDI bitmap; the buffer size Height times
/// Stride assumes the source delivers 4 bytes per pixel. A null source returns null.
/// </summary>
public static System.Drawing.Bitmap ToBitmap(BitmapSource bitmapSource) {
    if(bitmapSource == null) {
        return null;
    }
    System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    System.Drawing.Imaging.BitmapData data = bmp.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bmp.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    bitmapSource.CopyPixels(Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
    bmp.UnlockBits(data);
    return bmp;
}

public void Button_Background_Change(Button bu) {
    // Brush and Color strings are both in "#AARRGGBB" form, so the transparent palette entry is
    // recognised by matching its text, and the button then shows the caption "透明".
    if(bu.Background.ToString() == transparentCol.ToString()) {
        bu.Content = "透明";
    } else {
        bu.Content = "";
    }
}

private void menu_Zoom_Click(object sender, RoutedEventArgs e) {
    // Cycles 1.2, 1.4 and so on; floating-point sums land just under 2 on the fifth step, so the
    // sixth click exceeds 2 and returns to 1.
    dZoom = dZoom + 0.2;
    if(dZoom > 2) {
        dZoom = 1;
    }
    Set_Zoom();
}

private void Set_Zoom() {
    // RenderTransform does not affect layout, so the host grid is enlarged by hand to give the
    // scroll viewer the scaled extent.
    GD_Base.Width = PaperW * PperMM * dZoom;
    GD_Base.Height = PaperH * PperMM * dZoom;
    ScaleTransform s = new ScaleTransform();
    s.ScaleX = dZoom;
    s.ScaleY = dZoom;
    // The page and the overlay share one scale so the guides stay aligned with the elements.
    CV1.RenderTransform = s;
    CV_CurBase.RenderTransform = s;
}

private void menu_weldevo_Click(object sender, RoutedEventArgs e) {
    Process.Start("https://www.vendor.example");
}

private void menu_Help_Click(object sender, RoutedEventArgs e) {
    // Relative name, resolved against the current working directory; nothing happens if the file
    // is not found.
    string fileName = "hlp.htm";
    if(File.Exists(fileName)) {
        Process.Start(fileName);
    }
}

private void menu_Page_Click(object sender, RoutedEventArgs e) {
    FrameworkElement element = sender as FrameworkElement;
    if(element != null){
        // Opens the button's own context menu on a normal click.
        element.ContextMenu.IsOpen = true;
    }
}

private void MenuItemPage_Click(object sender, RoutedEventArgs e) {
    MenuItem mi = (MenuItem)sender;
    // Tag "0,0" is the new-document entry: it empties the page, deletes this session's temp folder
    // and every subfolder of dataFolder, and keeps the current paper size. Any other Tag is
    // "width,height" in millimetres.
    if(mi.Tag.ToString() == "0,0") {
        CV1_Clear();
        tmpFolder_Clear();
        if(Directory.Exists(dataFolder) == false) {
            Directory.CreateDirectory(dataFolder);
        }
        string[] folders = Directory.GetDirectories(dataFolder);
        foreach(string sf in folders) {
            Directory.Delete(sf, true);
        }
        return;
    }
    Set_CV1_Size(mi.Tag.ToString(), mi.Header.ToString());
}

/// <summary>
/// Applies a paper size given as "width,height" in millimetres, e.g. "210,297" gives an 840 by 1188
/// px page with a 40 px margin; n is kept in CV1.Tag as the paper name. Double.Parse uses the
/// current culture.
/// </summary>
private void Set_CV1_Size(string t, string n) {
    string[] ws = t.Split(',');
    PaperW = Double.Parse(ws[0]);
    PaperH = Double.Parse(ws[1]);
    CV_CurBase.Width = PaperW * PperMM;
    CV_CurBase.Height = PaperH * PperMM;
    CV1.Width = PaperW * PperMM;
    CV1.Height = PaperH * PperMM;
    CV1.Tag = n;
    GD_Base.Width = PaperW * PperMM;
    GD_Base.Height = PaperH * PperMM;
    GD_Base.Margin = new Thickness(PperMM * 10, PperMM * 10, PperMM * 10, PperMM * 10);
    // Shrinking the paper may leave elements past the edge, so they are pulled back before the
    // zoom is reapplied.
    Hamidashi_Check();
    Set_Zoom();
}

/// <summary>
/// For each wrapper, moves it left or up until its right and bottom edges fit inside the page, e.g.
/// a 200 px wrapper at left 700 on an 840 px page moves to 640. A wrapper larger than the page ends
/// with a negative offset, and the overlay follows if the wrapper is selected.
/// </summary>
private void Hamidashi_Check() {
    if(CV1.Children.Count == 0) {
        return;
    }
    for(int i = 0; i < CV1.Children.Count; i++) {
        // CV1 holds only wrapper Grids, which this cast relies on.
        Grid gd = (Grid)CV1.Children[i];
        if(Canvas.GetLeft(gd) > CV1.Width - gd.Width) {
            Canvas.SetLeft(gd, CV1.Width - gd.Width);
        }
        if(Canvas.GetTop(gd) > CV1.Height - gd.Height) {
            Canvas.SetTop(gd, CV1.Height - gd.Height);
        }
        if(gd == trgW){
            trgW_Select(trgW);
        }
    }
}

/// <summary>
/// Unhooks the three mouse handlers from every wrapper before removing them all, then clears the
/// selection and hides the overlay.
/// </summary>
private void CV1_Clear() {
    if(CV1.Children.Count > 0) {
        for(int i = 0; i < CV1.Children.Count; i++) {
            Grid gd = (Grid)CV1.Children[i];
            gd.MouseLeftButtonDown -= new MouseButtonEventHandler(gd_MouseLeftButtonDown);
            gd.MouseLeftButtonUp -= new MouseButtonEventHandler(gd_MouseLeftButtonUp);
            gd.MouseRightButtonUp -= new MouseButtonEventHandler(gd_MouseRightButtonUp);
        }
    }
    CV1.Children.Clear();
    trgW = null;
    CV_CurBase.Visibility = Visibility.Collapsed;
}

private void CV1_DragEnter(object sender, DragEventArgs e) {
    if(e.Data.GetDataPresent(DataFormats.FileDrop)) {
        e.Effects = DragDropEffects.Copy;
    } else {
        e.Effects = DragDropEffects.None;
    }
}

/// <summary>
/// Only the first dropped file is used. Its lower-cased extension picks the path: a document
/// replaces the page after confirmation when the page is not empty, and a known image type is added
/// as an image; anything else is ignored.
/// </summary>
private void CV1_Drop(object sender, DragEventArgs e) {
    if(subW != null){
        subW.Close();
    }
    string[] fileNames = (string[])e.Data.GetData(DataFormats.FileDrop, false);
    string extension = System.IO.Path.GetExtension(fileNames[0]).ToLower();
    if(extension == ".nspop") {
        if(CV1.Children.Count > 0) {
            if(MessageBox.Show("現在の編集を破棄しますか?", this.Title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No) {
                return;
            }
        }
        tmp_Extract(fileNames[0]);
        indexFile_Load();
    }
    if(extension == ".png" || extension == ".bmp" || extension == ".jpg" || extension == ".gif" || extension == ".jpeg") {
        open_imgFile(fileNames[0]);
    }
}

private void menu_Text_Click(object sender, RoutedEventArgs e) {
    // New text box of 25 by 10 mm (100 by 40 px), placed at the scroll viewer's current offsets.
    int wid = 25 * PperMM;
    int hei = 10 * PperMM;
    double iX = SV_Base.HorizontalOffset;
    double iY = SV_Base.VerticalOffset;
    string text = "新規テキスト";
    string fntFam = this.FontFamily.ToString();
    double fntSize = 40;
    string fntCol = "#ff000000";
    bool fntBold = false;
    bool fntItal = false;
    string visibility = "";
    string tag = "";
    trgW = New_txtW(CV1, wid, hei, iX, iY, text, fntFam, fntSize, visibility, tag, fntCol, fntBold, fntItal, 0);
    // The deferred rebuild fits the font size after layout has measured the new TextBlock; the
    // editor dialog opens straight after.
    timer1_Start();
    trgW_Select(trgW);
    gd_MouseRightButtonUp_Sub();
}

/// <summary>
/// Builds a text wrapper whose first child is the TextBlock, which every type dispatch depends on.
/// A non-empty tag fixes the font size, and visibility "Hidden" hides the TextBlock so
/// per-character labels can be drawn instead. A nonzero rotation is set as an absolute angle, and
/// the position is snapped to even pixels.
/// </summary>
private Grid New_txtW(Canvas par, double wid, double hei, double iX, double iY, string Text, string fntFam, double fntSize, string visibility, string tag, string fntCol, bool fntBold, bool fntItal, double rota) {
    Grid gd = new Grid();
    TextBlock tb = new TextBlock();
    tb.Background = new SolidColorBrush(Colors.Transparent);
    tb.Foreground = new SolidColorBrush(ConvCol_toColor(fntCol));
    tb.HorizontalAlignment = HorizontalAlignment.Left;
    tb.VerticalAlignment = VerticalAlignment.Top;
    tb.Margin = new Thickness(0);
    tb.FontFamily = new FontFamily(fntFam);
    tb.FontSize = fntSize;
    tb.FontWeight = (fntBold == true) ? FontWeights.Bold : FontWeights.Normal;
    tb.FontStyle = (fntItal == true) ? FontStyles.Italic : FontStyles.Normal;
    tb.Text = Text;
    if(tag != "") {
        tb.Tag = tag;
    }
    if(visibility == "Hidden") {
        tb.Visibility = Visibility.Hidden;
    }
    gd.Children.Add(tb);
    gd.Width = wid;
    gd.Height = hei;
    // Near-transparent background so clicks between glyphs still hit the wrapper.
    gd.Background = new SolidColorBrush(transparentCol);
    gd.RenderTransformOrigin = new Point(0.5, 0.5);
    if(rota != 0) {
        trgW_Rotate(gd, rota, 1);
    }
    Canvas.SetLeft(gd, Adjust_PperMM(iX));
    Canvas.SetTop(gd, Adjust_PperMM(iY));
    par.Children.Add(gd);
    // Only wrappers placed on CV1 become selectable; a wrapper built on any other canvas gets no
    // mouse handlers.
    if(par == CV1) {
        gd.MouseLeftButtonDown += new MouseButtonEventHandler(gd_MouseLeftButtonDown);
        gd.MouseLeftButtonUp += new MouseButtonEventHandler(gd_MouseLeftButtonUp);
        gd.MouseRightButtonUp += new MouseButtonEventHandler(gd_MouseRightButtonUp);
    }
    return gd;
}

/// <summary>
/// A numeric Tag sets a fixed size. Otherwise the current size is scaled so the measured text fills
/// trgW's width, then scaled down further if the height would overflow. For example, size 40
/// measured at 200x50 in a 100x40 wrapper gives 20; in a 100x20 wrapper the height limit gives 16.
/// The minimum is 6.
/// </summary>
public void txtW_FontSize_Set(TextBlock tb) {
    if(tb.Tag != null){
        tb.FontSize = Double.Parse(tb.Tag.ToString());
        return;
    }
    double dW = 0;
    double fntsiz = tb.FontSize;
    double iW = tb.ActualWidth;
    double iH = tb.ActualHeight;
    double tgtWW = trgW.Width;
    double tgtHH = trgW.Height;
    // ActualWidth and ActualHeight stay zero until layout has run, so an unmeasured TextBlock is
    // left unchanged; this is why the fit runs from the timer.
    if(iW == 0 || iH == 0) {
        return;
    }
    dW = tgtWW / iW;
    if(iH * dW > tgtHH) {
        dW = dW * (tgtHH / (iH * dW));
    }
    fntsiz = fntsiz * dW;
    if(fntsiz < 6) {
        fntsiz = 6;
    }
    tb.FontSize = fntsiz;
}

/// <summary>
/// Removes every child after index 0 (the per-character labels), working from the end so the
/// remaining indices stay valid; a wrapper with only its TextBlock is left as is.
/// </summary>
public void txtW_TATEGAKI_Clear(Grid gd, TextBlock tb) {
    if(gd.Children.Count < 2) {
        return;
    }
    for(int i = gd.Children.Count - 1; i > 0; i--) {
        gd.Children.Remove(gd.Children[i]);
    }
}

/// <summary>
/// Draws the text as columns of single-character Labels: each line (any newline style) is a column,
/// the first line is the rightmost, and characters run top to bottom in square cells of w2 px with
/// font size w.
/// </summary>
private void txtW_TATEGAKI_Add(Grid gd, TextBlock tb) {
    string[] TblR = tb.Text.Replace("\r\n","\n").Replace("\r","\n").Split('\n');
    int TblW = TblR.Length;
    int gdLen = 0;
    for(int i = 0; i < TblR.Length; i++) {
        if(gdLen < TblR[i].Length) {
            gdLen = TblR[i].Length;
        }
    }
    double w = 0;
    double wTag;
    if(tb.Tag != null && Double.TryParse(tb.Tag.ToString(), out wTag)) {
        w = wTag;
    }
    // With a numeric Tag, the cell size comes from that font size times the
    // ActualWidth-to-FontSize ratio of the tb100 TextBlock.
    double w2 = (w / tb100.FontSize * tb100.ActualWidth);
    // Without a fixed size, the cell is the wrapper height divided by the longest line, reduced to
    // width divided by column count if the columns would not fit; the font size is then derived
    // from tb100's height ratio.
    if(w == 0) {
        w2 = (gd.Height / gdLen);
        if(w2 * TblW > gd.Width) {
            w2 = (gd.Width / TblW);
        }
        w = w2 / tb100.ActualHeight * tb100.FontSize;
    }
    // Leftover width goes to the left, so the columns are flush with the right edge.
    int ofsX = (int)(gd.Width - TblW * w2);
    for(int R = 0; R < TblR.Length; R++) {
        for(int C = 0; C < TblR[R].Length; C++) {
            Label lbl = new Label();
            lbl.Foreground = tb.Foreground;
            // Each label is three cells wide and tall with centred content, and the margin below
            // subtracts one cell. For a 200x300 wrapper with lines "abc" and "de", w2 is 100:
            // column 0 gets left 0, so its label centre is at 150, the middle of cell 100–200; row
            // 1 gets top 0, centre 150, the middle of cell 100–200.
            lbl.Width = w2 * 3;
            lbl.Height = w2 * 3;
            string txtA = TblR[R].Substring(C,1);
            lbl.HorizontalAlignment = HorizontalAlignment.Left;
            lbl.VerticalAlignment = VerticalAlignment.Top;
            lbl.HorizontalContentAlignment = HorizontalAlignment.Center;
            lbl.VerticalContentAlignment = VerticalAlignment.Center;
            lbl.Margin = new Thickness(ofsX + (TblW - R - 1) * w2 - w2, C * w2 - w2, 0, 0);
            lbl.FontFamily = tb.FontFamily;
            lbl.FontSize = w;
            lbl.FontWeight = tb.FontWeight;
            lbl.FontStyle = tb.FontStyle;
            lbl.Content = txtA;
            lb_ExceptionHandling(lbl);
            gd.Children.Add(lbl);
        }
    }
}

/// <summary>
/// Per-character adjustments for vertical columns, as fractions of the label height (three cells):
/// the listed small kana shift right and up by 5%, "。" and "、" shift right 10% and up 15%, the
/// dash-like marks turn 90° and mirror, and the listed brackets turn 90° about their centre.
/// </summary>
private void lb_ExceptionHandling(Label lb) {
    string sStr = lb.Content.ToString();
    if(sStr == "ぁ" || sStr == "ぃ" || sStr == "ぅ" || sStr == "ぇ" || sStr == "ぉ" || sStr == "っ" || sStr == "ゃ" || sStr == "ゅ" || sStr == "ょ" || sStr == "ゎ" ||
       sStr == "ァ" || sStr == "ィ" || sStr == "ゥ" || sStr == "ェ" || sStr == "ォ" || sStr == "ッ" || sStr == "ャ" || sStr == "ュ" || sStr == "ョ" || sStr == "ヮ") {
        lb.Margin = new Thickness(lb.Margin.Left + (lb.Height * 0.05), lb.Margin.Top - (lb.Height * 0.05), 0, 0);
    }
    if(sStr == "。" || sStr == "、") {
        lb.Margin = new Thickness(lb.Margin.Left + (lb.Height * 0.1), lb.Margin.Top - (lb.Height * 0.15), 0, 0);
    }
    if(sStr == "ー" || sStr == "－" || sStr == "～") {
        lb.RenderTransformOrigin = new Point(0.5, 0.5);
        RotateTransform rt = new RotateTransform();
        rt.Angle = 90;
        ScaleTransform st = new ScaleTransform();
        st.ScaleX = -1;
        TransformGroup rts = new TransformGroup();
        rts.Children.Add(rt);
        rts.Children.Add(st);
        lb.RenderTransform = rts;
    }
    if(sStr == "「" || sStr == "」" || sStr == "『" || sStr == "』" || sStr == "［" || sStr == "］" || sStr == "【" || sStr == "】" || sStr == "（" || sStr == "）" ||
        sStr == "｛" || sStr == "｝" || sStr == "〔" || sStr == "〕" || sStr == "＜" || sStr == "＞" || sStr == "〖" || sStr == "〗") {
        lb.RenderTransformOrigin = new Point(0.5, 0.5);
        RotateTransform rt = new RotateTransform();
        rt.Angle = 90;
        TransformGroup rts = new TransformGroup();
        rts.Children.Add(rt);
        lb.RenderTransform = rts;
    }
}

private void menu_Img_Click(object sender, RoutedEventArgs e) {
    OpenFileDialog ofd = new OpenFileDialog();
    ofd.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    ofd.Filter = "ファイル(*.png,*.jpg,*.jpeg,*.bmp,*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif" +
                 "|PDF(*.pdf)|*.pdf" +
                 "|PNG(*.png)|*.png" +
                 "|JPEG(*.jpg)|*.jpg" +
                 "|JPEG(*.jpeg)|*.jpeg" +
                 "|BITMAP(*.bmp)|*.bmp" +
                 "|GIF(*.gif)|*.gif" +
                 "|すべてのファイル(*.*)|*.*";
    if (ofd.ShowDialog() == true) {
        // The chosen file goes through the same import path as a dropped image.
        open_imgFile(ofd.FileName);
    }
}

/// <summary>
/// Copies the image into the temp folder under a timestamp name with no extension, so saving
/// carries the file inside the archive, then decodes the copy.
/// </summary>
private void open_imgFile(string imgfilePath) {
    if(!Directory.Exists(tmpFolder)) {
        Directory.CreateDirectory(tmpFolder);
    }
    string FileName = String.Format("{0:yyyy_MM_dd___HH_mm_ss_ff}", DateTime.Now);
    File.Copy(imgfilePath, tmpFolder + "\\" + FileName);
    BitmapImage bitmap = new BitmapImage();
    var fs = File.OpenRead(tmpFolder + "\\" + FileName);
    bitmap.BeginInit();
    // OnLoad reads the whole image during EndInit, so the stream can be closed right after without
    // leaving the file locked.
    bitmap.CacheOption = BitmapCacheOption.OnLoad;
    bitmap.StreamSource = fs;
    try {
        bitmap.EndInit();
    } catch {
        fs.Close();
        MessageBox.Show("画像を読み込めませんでした。", this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
        return;
    }
    fs.Close();
    // Starts at half the page's rendered width while keeping the aspect ratio, e.g. an 840 px page
    // and an 800x600 image give 420 by 315.
    double w = CV1.ActualWidth * 0.5;
    double h = w * bitmap.PixelHeight / bitmap.PixelWidth;
    double iX = SV_Base.HorizontalOffset;
    double iY = SV_Base.VerticalOffset;
    trgW = New_imgW(CV1,w, h, iX, iY, bitmap, FileName, 0);
    trgW_Select(trgW);
}

/// <summary>
/// Builds an image wrapper; the Image's Tag holds the file name inside the temp folder, which
/// saving uses to keep the file and to write the record.
/// </summary>
private Grid New_imgW(Canvas par, double wid, double hei, double iX, double iY, BitmapImage bitmap, string imgName, double rota) {
    Image img = new Image();
    img.Source = bitmap;
    img.Width = wid;
    img.Height = hei;
    img.HorizontalAlignment = HorizontalAlignment.Left;
    img.VerticalAlignment = VerticalAlignment.Top;
    img.Stretch = Stretch.UniformToFill;
    img.Tag = imgName;
    Grid gd = new Grid();
    gd.Width = wid;
    gd.Height = hei;
    gd.RenderTransformOrigin = new Point(0.5, 0.5);
    if(rota != 0) {
        trgW_Rotate(gd, rota, 1);
    }
    gd.Children.Add(img);
    Canvas.SetLeft(gd, Adjust_PperMM(iX));
    Canvas.SetTop(gd, Adjust_PperMM(iY));
    par.Children.Add(gd);
    if(par == CV1) {
        gd.MouseLeftButtonDown += new MouseButtonEventHandler(gd_MouseLeftButtonDown);
        gd.MouseLeftButtonUp += new MouseButtonEventHandler(gd_MouseLeftButtonUp);
        gd.MouseRightButtonUp += new MouseButtonEventHandler(gd_MouseRightButtonUp);
    }
    return gd;
}

/// <summary>
/// Fits the bitmap's pixel size inside trgW while keeping its aspect ratio: the scale starts at
/// width ratio and shrinks if the height overflows, e.g. 800x600 in 400x200 becomes 0.5, then
/// 0.333, giving 266.7 by 200. Flag 1 also shrinks the wrapper to the image.
/// </summary>
private void imgW_Size_Set(Image img, int Flag) {
    double tgtWW = trgW.Width;
    double W2;
    double tgtHH = trgW.Height;
    BitmapImage bmp = (BitmapImage)img.Source;
    double iW = bmp.PixelWidth;
    double iH = bmp.PixelHeight;
    W2 = tgtWW / iW;
    if(iH * W2 > tgtHH) {
        W2 = W2 * (tgtHH / (iH * W2));
    }
    img.Width = iW * W2;
    img.Height = iH * W2;
    if(Flag == 1) {
        trgW.Width = img.Width;
        trgW.Height = img.Height;
    }
}

private void menu_Shape_Click(object sender, RoutedEventArgs e) {
    // Default shape is a 25 mm (100 px) square holding a five-point star with inner ratio 0.38, a
    // black 1 px outline and a transparent fill.
    trgW = New_ShapeW(CV1, 25 * PperMM, 25 * PperMM, SV_Base.HorizontalOffset, SV_Base.VerticalOffset);
    Add_starW(trgW,trgW.Width,trgW.Height,1,Colors.Black.ToString(),Colors.Transparent.ToString(),5,0.38,0);
    trgW_Select(trgW);
}

/// <summary>
/// Empty shape wrapper; the Add_ methods supply its first child and transform origin. Unlike the
/// text and image wrappers, its position is not snapped to even pixels.
/// </summary>
private Grid New_ShapeW(Canvas par, double wid, double hei, double iX, double iY) {
    Grid gd = new Grid();
    gd.Width = wid;
    gd.Height = hei;
    gd.Background = new SolidColorBrush(transparentCol);
    Canvas.SetLeft(gd, iX);
    Canvas.SetTop(gd, iY);
    par.Children.Add(gd);
    if(par == CV1) {
        gd.MouseLeftButtonDown += new MouseButtonEventHandler(gd_MouseLeftButtonDown);
        gd.MouseLeftButtonUp += new MouseButtonEventHandler(gd_MouseLeftButtonUp);
        gd.MouseRightButtonUp += new MouseButtonEventHandler(gd_MouseRightButtonUp);
    }
    return gd;
}

/// <summary>
/// Rectangle filling the given size with stroke, fill and corner radii; colour strings must be
/// "#AARRGGBB" for ConvCol_toColor.
/// </summary>
public void Add_rctW(Grid gd, double wid, double hei, double st, string stCol, string fillCol, double radiX, double radiY, double rota) {
    Rectangle shp = new Rectangle();
    shp.Width = wid;
    shp.Height = hei;
    shp.StrokeThickness = st;
    shp.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
    shp.Fill = new SolidColorBrush(ConvCol_toColor(fillCol));
    shp.RadiusX = radiX;
    shp.RadiusY = radiY;
    gd.RenderTransformOrigin = new Point(0.5, 0.5);
    if(rota != 0) {
        trgW_Rotate(gd, rota, 1);
    }
    gd.Children.Add(shp);
}

public void Add_ellW(Grid gd, double wid, double hei, double st, string stCol, string fillCol, double rota) {
    Ellipse shp = new Ellipse();
    shp.Width = wid;
    shp.Height = hei;
    shp.StrokeThickness = st;
    shp.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
    shp.Fill = new SolidColorBrush(ConvCol_toColor(fillCol));
    gd.RenderTransformOrigin = new Point(0.5, 0.5);
    if(rota != 0) {
        trgW_Rotate(gd, rota, 1);
    }
    gd.Children.Add(shp);
}

/// <summary>
/// The Tag "points,ratio" lets resize, copy and save rebuild the star; a first value other than "0"
/// is what separates a star from an arrow.
/// </summary>
public void Add_starW(Grid gd, double wid, double hei, double st, string stCol, string fillCol, double kaku, double heko, double rota) {
    Polygon shp = new Polygon();
    shp.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
    shp.Fill = new SolidColorBrush(ConvCol_toColor(fillCol));
    shp.StrokeThickness = st;
    shp.Points = GetStarPointCollection(gd,kaku,heko,0,st);
    shp.Tag = kaku.ToString() + "," + heko.ToString();
    gd.RenderTransformOrigin = new Point(0.5, 0.5);
    if(rota != 0) {
        trgW_Rotate(gd, rota, 1);
    }
    gd.Children.Add(shp);
}

/// <summary>
/// Alternates outer radius brHei and inner radius brHei times heko around a centre, starting
/// straight up when Kaiten is 0 and stepping by π/kaku. x is stretched by the width-to-height ratio
/// for non-square wrappers. For a 100x100 wrapper with stroke 1 and kaku 5: brHei is 48, the inner
/// radius is 18.24, the first point is (50, 4), and there are ten points.
/// </summary>
public PointCollection GetStarPointCollection(Grid gd, double kaku, double heko, double Kaiten, double st) {
    PointCollection points = new PointCollection();
    double brHei = (int)(gd.Height / 2) - (st * 2);
    double cntX = gd.Width / 2;
    double cntY = (gd.Height / 2) + 2;
    double iX;
    double iY = 1;
    iX = (gd.Width - (st * 2)) / (gd.Height - (st * 2));
    double rd = brHei * heko;
    if(heko == 0) {
        rd = brHei * 0.38;
    }
    double st2 = (Kaiten * Math.PI / 180);
    if(Kaiten == 0) {
        st2 = -Math.PI / 2;
    }
    double kg = 2 * Math.PI / kaku / 2;
    points.Add(new Point(cntX + iX * Math.Cos(st2) * brHei, cntY + (iY * Math.Sin(st2) * brHei)));
    for(int i = 1; i < kaku * 2; i++) {
        double k = kg * i + st2;
        if(i % 2 == 1) {
            points.Add(new Point(cntX + (iX * Math.Cos(k) * rd), cntY + (iY * Math.Sin(k) * rd)));
        } else {
            points.Add(new Point(cntX + (iX * Math.Cos(k) * brHei), cntY + (iY * Math.Sin(k) * brHei)));
        }
    }
    return points;
}

public void Add_arrowW(Grid gd, double wid, double hei, double st, string stCol, string fillCol, double rota) {
    Polygon shp = new Polygon();
    shp.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
    shp.Fill = new SolidColorBrush(ConvCol_toColor(fillCol));
    shp.StrokeThickness = st;
    shp.Points = GetArrowPointCollection(gd,0,st);
    // Tag "0,0" marks this polygon as an arrow for the rebuild, copy and save branches.
    shp.Tag = "0,0";
    gd.RenderTransformOrigin = new Point(0.5, 0.5);
    if(rota != 0) {
        trgW_Rotate(gd, rota, 1);
    }
    gd.Children.Add(shp);
}

/// <summary>
/// Seven-point downward arrow: tip at bottom centre, barbs at half height on both edges, and a
/// shaft across the middle half of the width; points are inset by the stroke so the outline stays
/// inside the wrapper.
/// </summary>
public PointCollection GetArrowPointCollection(Grid gd, double Kaiten, double st) {
    PointCollection points = new PointCollection{
        new Point(gd.Width / 2,  gd.Height - st),
        new Point( 0 + st,gd.Height / 2),
        new Point(gd.Width / 4,  gd.Height / 2),
        new Point(gd.Width / 4,  0 + st / 2),
        new Point(gd.Width / 4 * 3,  0 + st / 2),
        new Point(gd.Width / 4 * 3,  gd.Height / 2),
        new Point(gd.Width - st,  gd.Height / 2)
    };
    return points;
}

/// <summary>
/// Clears the wrapper, then adds the chosen lines: ln1 horizontal through the middle, ln2 vertical
/// through the middle, ln3 bottom-left to top-right, ln4 top-left to bottom-right. With none
/// chosen, one middle line runs along the longer side.
/// </summary>
public void Add_lineW(Grid gd, double wid, double hei, double st, string stCol, bool ln1,bool ln2,bool ln3,bool ln4,double rota) {
    gd.Children.Clear();
    Line line;
    if(ln1) {
        line = new Line();
        line.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
        line.StrokeThickness = st;
        line.X1 = 0;
        line.X2 = gd.Width;
        line.Y1 = (int)(gd.Height / 2);
        line.Y2 = line.Y1;
        gd.Children.Add(line);
    }
    if(ln2) {
        line = new Line();
        line.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
        line.StrokeThickness = st;
        line.X1 = (int)(gd.Width / 2);
        line.X2 = line.X1;
        line.Y1 = 0;
        line.Y2 = gd.Height;
        gd.Children.Add(line);
    }
    if(ln3) {
        line = new Line();
        line.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
        line.StrokeThickness = st;
        line.X1 = 0;
        line.X2 = gd.Width;
        line.Y1 = gd.Height;
        line.Y2 = 0;
        gd.Children.Add(line);
    }
    if(ln4) {
        line = new Line();
        line.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
        line.StrokeThickness = st;
        line.X1 = 0;
        line.X2 = gd.Width;
        line.Y1 = 0;
        line.Y2 = gd.Height;
        gd.Children.Add(line);
    }
    if(ln1 == false && ln2 == false && ln3 == false && ln4 == false) {
        if(gd.Width < gd.Height) {
            line = new Line();
            line.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
            line.StrokeThickness = st;
            line.X1 = (int)(gd.Width / 2);
            line.X2 = line.X1;
            line.Y1 = 0;
            line.Y2 = gd.Height;
            gd.Children.Add(line);
        } else {
            line = new Line();
            line.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
            line.StrokeThickness = st;
            line.X1 = 0;
            line.X2 = gd.Width;
            line.Y1 = (int)(gd.Height / 2);
            line.Y2 = line.Y1;
            gd.Children.Add(line);
        }
    }
    line = (Line)gd.Children[0];
    // The flags are stored as "1,0,0,1"-style text on the first line so rebuilds and saves can
    // restore the set; the fallback case stores "0,0,0,0" and rebuilds the same way.
    line.Tag = Convert.ToInt32(ln1).ToString() + "," + Convert.ToInt32(ln2).ToString() + "," + Convert.ToInt32(ln3).ToString() + "," + Convert.ToInt32(ln4).ToString();
    gd.RenderTransformOrigin = new Point(0.5, 0.5);
    if(rota != 0) {
        trgW_Rotate(gd, rota, 1);
    }
}

private void gd_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
    trgW = (Grid)sender;
    // Records where inside the wrapper the press happened, so a move keeps that point under the
    // pointer.
    drgP = e.GetPosition(trgW);
    drgP_Flag = 1;
}

private void gd_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
    // Releasing ends any move and selects the wrapper, so a plain click also selects.
    drgP = new Point(-1, -1);
    drgP_Flag = 0;
    trgW = (Grid)sender;
    trgW_Select(trgW);
}

/// <summary>
/// Builds the overlay once: the outline, two dashed bands and three readouts in half-transparent
/// red, plus the resize handle made of a black circle, a smaller white circle and an arrow glyph.
/// The handle has its own mouse handlers.
/// </summary>
private void Cur_Add() {
    RC_Cur.StrokeThickness = 2;
    RC_Cur.Stroke = new SolidColorBrush(Color.FromArgb(128,255,0,0));
    CV_CurBase.Children.Add(RC_Cur);
    Canvas.SetLeft(RC_Cur, 0);
    Canvas.SetTop(RC_Cur, 0);
    RC_CurH.StrokeThickness = 1;
    RC_CurH.StrokeDashArray = new DoubleCollection() { 3 };
    RC_CurH.Stroke = new SolidColorBrush(Color.FromArgb(128,255,0,0));
    CV_CurBase.Children.Add(RC_CurH);
    Canvas.SetLeft(RC_CurH, 0);
    Canvas.SetTop(RC_CurH, 0);
    RC_CurV.StrokeThickness = 1;
    RC_CurV.StrokeDashArray = new DoubleCollection() { 3 };
    RC_CurV.Stroke = new SolidColorBrush(Color.FromArgb(128,255,0,0));
    CV_CurBase.Children.Add(RC_CurV);
    Canvas.SetLeft(RC_CurV, 0);
    Canvas.SetTop(RC_CurV, 0);
    TB_trgW.FontWeight = FontWeights.Bold;
    TB_trgW.Foreground = new SolidColorBrush(Color.FromArgb(128,255,0,0));
    CV_CurBase.Children.Add(TB_trgW);
    Canvas.SetLeft(TB_trgW,0);
    Canvas.SetTop(TB_trgW,0);
    TB_trgH.FontWeight = FontWeights.Bold;
    TB_trgH.Foreground = new SolidColorBrush(Color.FromArgb(128,255,0,0));
    CV_CurBase.Children.Add(TB_trgH);
    Canvas.SetLeft(TB_trgH,0);
    Canvas.SetTop(TB_trgH,0);
    TB_trgP.FontWeight = FontWeights.Bold;
    TB_trgP.Foreground = new SolidColorBrush(Color.FromArgb(128,255,0,0));
    CV_CurBase.Children.Add(TB_trgP);
    Canvas.SetLeft(TB_trgP,0);
    Canvas.SetTop(TB_trgP,0);
    double w = 36;
    GD_Cur.Width = w;
    GD_Cur.Height = w;
    Ellipse el = new Ellipse();
    el.Width = w;
    el.Height = w;
    el.Fill = new SolidColorBrush(Colors.Black);
    Ellipse el2 = new Ellipse();
    el2.Width = w - 6;
    el2.Height = w - 6;
    el2.Fill = new SolidColorBrush(Colors.White);
    TextBlock tb = new TextBlock();
    tb.Text = "⇲";
    tb.FontSize = w / 2;
    tb.Foreground = new SolidColorBrush(Colors.Black);
    tb.HorizontalAlignment = HorizontalAlignment.Center;
    tb.VerticalAlignment = VerticalAlignment.Center;
    GD_Cur.Children.Add(el);
    GD_Cur.Children.Add(el2);
    GD_Cur.Children.Add(tb);
    CV_CurBase.Children.Add(GD_Cur);
    Canvas.SetLeft(GD_Cur, 0);
    Canvas.SetTop(GD_Cur, 0);
    GD_Cur.MouseLeftButtonDown += new MouseButtonEventHandler(GD_Cur_MouseLeftButtonDown);
    GD_Cur.MouseLeftButtonUp += new MouseButtonEventHandler(GD_Cur_MouseLeftButtonUp);
    GD_Cur.MouseRightButtonUp += new MouseButtonEventHandler(GD_Cur_MouseRightButtonUp);
}

private void GD_Cur_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
    // Mode 2: later moves position the handle, and the wrapper size follows it.
    drgP = e.GetPosition(GD_Cur);
    drgP_Flag = 2;
}

private void GD_Cur_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
    GD_Cur_Drop();
}

/// <summary>
/// Ends a resize. Image wrappers shrink to their fitted image so the outline hugs the picture, then
/// the selection is rebuilt and redrawn; a selected wrapper is required.
/// </summary>
private void GD_Cur_Drop() {
    drgP = new Point(-1, -1);
    drgP_Flag = 0;
    if(trgW.Children[0].GetType().ToString() == "System.Windows.Controls.Image") {
        imgW_Size_Set((Image)trgW.Children[0], 1);
    }
    trgW_Size_Change();
}

private void GD_Base_MouseMove(object sender, MouseEventArgs e) {
    if(drgP_Flag == 1) {
        if(drgP.X == -1 && drgP.Y == -1) {
            return;
        }
        // Pointer position on the overlay canvas minus the grab offset gives the new top-left,
        // snapped to even pixels.
        Point p = new Point(e.GetPosition(CV_CurBase).X - drgP.X, e.GetPosition(CV_CurBase).Y - drgP.Y);
        Canvas.SetLeft(trgW, Adjust_PperMM(p.X));
        Canvas.SetTop(trgW, Adjust_PperMM(p.Y));
        trgW_Select(trgW);
    } else if(drgP_Flag == 2) {
        if(drgP.X == -1 && drgP.Y == -1) {
            return;
        }
        Point p = new Point(e.GetPosition(CV_CurBase).X - drgP.X, e.GetPosition(CV_CurBase).Y - drgP.Y);
        Canvas.SetLeft(GD_Cur, Adjust_PperMM(p.X));
        Canvas.SetTop(GD_Cur, Adjust_PperMM(p.Y));
        double l = Canvas.GetLeft(trgW);
        double t = Canvas.GetTop(trgW);
        // New size is the handle's top-left minus the wrapper's top-left, with a minimum of 5 mm
        // (20 px), e.g. a wrapper at (100,100) and the handle at (180,110) gives 80 by 20.
        double w = Canvas.GetLeft(GD_Cur) - l;
        double h = Canvas.GetTop(GD_Cur) - t;
        if(w < (PperMM * 5)) {
            w = (PperMM * 5);
        }
        if(h < (PperMM * 5)) {
            h = (PperMM * 5);
        }
        trgW.Width = w;
        trgW.Height = h;
        // Rebuilding the content is left to the timer so repeated move events do not each re-lay
        // the element.
        timer1_Start();
    }
}

/// <summary>
/// Leaving the page area during any drag ends it through GD_Cur_Drop, which also rebuilds the
/// selected wrapper at its current size.
/// </summary>
private void GD_Base_MouseLeave(object sender, MouseEventArgs e) {
    if(drgP_Flag == 0) {
        drgP = new Point(-1, -1);
        drgP_Flag = 0;
    } else {
        GD_Cur_Drop();
    }
}

/// <summary>
/// Truncates toward zero and then to an even value, e.g. 13.7 gives 12 and -3.5 gives -2.
/// </summary>
private double Adjust_PperMM(double d) {
    return (int)d / 2 * 2;
}

/// <summary>
/// Places the overlay around gd; the outline and band sizes come from trgW, so gd is expected to be
/// trgW. A null gd hides the overlay. Readouts show one decimal in millimetres, e.g. 840 px reads
/// "210.0".
/// </summary>
private void trgW_Select(Grid gd) {
    if(gd == null) {
        CV_CurBase.Visibility = Visibility.Collapsed;
        return;
    }
    CV_CurBase.Visibility = Visibility.Visible;
    double dW = Canvas.GetLeft(gd) + gd.Width;
    double dH = Canvas.GetTop(gd) + gd.Height;
    Canvas.SetLeft(GD_Cur, dW);
    Canvas.SetTop(GD_Cur, dH);
    GD_Cur.Visibility = Visibility.Visible;
    Canvas.SetLeft(RC_Cur, Canvas.GetLeft(gd));
    Canvas.SetTop(RC_Cur, Canvas.GetTop(gd));
    RC_Cur.Width = trgW.Width;
    RC_Cur.Height = trgW.Height;
    RC_Cur.Visibility = Visibility.Visible;
    Canvas.SetLeft(RC_CurH, -2);
    Canvas.SetTop(RC_CurH, Canvas.GetTop(gd));
    RC_CurH.Width = CV1.Width + 4;
    RC_CurH.Height = trgW.Height;
    RC_CurH.Visibility = Visibility.Visible;
    Canvas.SetLeft(RC_CurV, Canvas.GetLeft(gd));
    Canvas.SetTop(RC_CurV, -2);
    RC_CurV.Width = trgW.Width;
    RC_CurV.Height = CV1.Height + 4;
    RC_CurV.Visibility = Visibility.Visible;
    TB_trgW.Text = string.Format("{0:0.0}", gd.Width / PperMM);
    // ActualWidth is from the last layout pass, so centring uses the size of the previous text.
    Canvas.SetLeft(TB_trgW, (Canvas.GetLeft(gd) + ((gd.Width - TB_trgW.ActualWidth) / 2)) + 2);
    Canvas.SetTop(TB_trgW, Canvas.GetTop(gd) + gd.Height + 2);
    TB_trgW.Visibility = Visibility.Visible;
    TB_trgH.Text = string.Format("{0:0.0}", gd.Height / PperMM);
    Canvas.SetLeft(TB_trgH, Canvas.GetLeft(gd) + gd.Width + 2);
    Canvas.SetTop(TB_trgH, (Canvas.GetTop(gd) + ((gd.Height - TB_trgH.ActualHeight) / 2)) + 2);
    TB_trgH.Visibility = Visibility.Visible;
    TB_trgP.Text = "( " + string.Format("{0:0.0}", Canvas.GetLeft(gd) / PperMM) + " , " + string.Format("{0:0.0}", Canvas.GetTop(gd) / PperMM) + " )";
    Canvas.SetLeft(TB_trgP, Canvas.GetLeft(gd) + 2);
    Canvas.SetTop(TB_trgP, (Canvas.GetTop(gd) - TB_trgP.ActualHeight) - 2);
    // Before the readout has ever been measured, a fixed height is used to place it above the
    // element.
    if(TB_trgP.ActualHeight == 0) {
        Canvas.SetTop(TB_trgP, Canvas.GetTop(gd) - 19.95 - 2);
    }
    TB_trgP.Visibility = Visibility.Visible;
}

public void timer1_Start() {
    timer1.Start();
}

private void timer1_Tick(object sender, EventArgs e) {
    trgW_Size_Change();
    timer1.Stop();
}

/// <summary>
/// Refits the selected wrapper's content to its current size by type, then redraws the overlay.
/// Polygons and lines are removed and rebuilt from their stroke, fill and Tag, with rotation 0
/// passed so the wrapper's existing transform is left as it is.
/// </summary>
public void trgW_Size_Change() {
    switch(trgW.Children[0].GetType().ToString()) {
    case "System.Windows.Controls.TextBlock":
        TextBlock tb = (TextBlock)trgW.Children[0];
        txtW_TATEGAKI_Clear(trgW, tb);
        txtW_FontSize_Set(tb);
        if (tb.Visibility == Visibility.Hidden) {
            txtW_TATEGAKI_Add(trgW, tb);
        }
        // Shows the wrapper's child count (the TextBlock plus any character labels) in tb0.
        tb0.Text = trgW.Children.Count.ToString();
        break;
    case "System.Windows.Controls.Image":
        imgW_Size_Set((Image)trgW.Children[0],0);
        break;
    case "System.Windows.Shapes.Rectangle":
        Rectangle rct = (Rectangle)trgW.Children[0];
        rct.Width = trgW.Width;
        rct.Height = trgW.Height;
        break;
    case "System.Windows.Shapes.Ellipse":
        Ellipse el = (Ellipse)trgW.Children[0];
        el.Width = trgW.Width;
        el.Height = trgW.Height;
        break;
    case "System.Windows.Shapes.Polygon":
        Polygon cr = (Polygon)trgW.Children[0];
        string cr_stCol = cr.Stroke.ToString();
        string cr_fillCol = cr.Fill.ToString();
        string[] ar = cr.Tag.ToString().Split(',');
        double cr_kaku = Double.Parse(ar[0]);
        double cr_heko = Double.Parse(ar[1]);
        trgW.Children.Clear();
        if(ar[0] != "0") {
            Add_starW(trgW, trgW.Width, trgW.Height, cr.StrokeThickness, cr_stCol, cr_fillCol, cr_kaku, cr_heko, 0);
        } else {
            Add_arrowW(trgW, trgW.Width, trgW.Height, cr.StrokeThickness, cr_stCol, cr_fillCol, 0);
        }
        break;
    case "System.Windows.Shapes.Line":
        Line ln = (Line)trgW.Children[0];
        double ln_st = ln.StrokeThickness;
        string ln_stCol = ln.Stroke.ToString();
        string ln_tag = ln.Tag.ToString();
        // A line Tag shorter than "0,0,0,0" is treated as no flags set.
        if(ln_tag.Length < 5) {
            ln_tag = "0,0,0,0";
        }
        string[] ry = ln_tag.Split(',');
        trgW.Children.Clear();
        Add_lineW(trgW, trgW.Width, trgW.Height, ln_st, ln_stCol, ry[0] == "1" ? true : false, ry[1] == "1" ? true : false, ry[2] == "1" ? true : false, ry[3] == "1" ? true : false, 0);
        break;
    }
    trgW_Select(trgW);
}

private void gd_MouseRightButtonUp(object sender, MouseButtonEventArgs e) {
    trgW = (Grid)sender;
    trgW_Select(trgW);
    gd_MouseRightButtonUp_Sub();
}

private void GD_Cur_MouseRightButtonUp(object sender, MouseButtonEventArgs e) {
    gd_MouseRightButtonUp_Sub();
}

/// <summary>
/// Opens the editor for the selection's type: text uses a modal WindowText, every shape uses a
/// modal WindowShape, and images use the ContextMenu0 resource menu. The menu is not modal, so subW
/// stays null for images.
/// </summary>
private void gd_MouseRightButtonUp_Sub() {
    subW = null;
    switch(trgW.Children[0].GetType().ToString()) {
    case "System.Windows.Controls.TextBlock":
        subW = new WindowText(this);
        subW.ShowDialog();
        break;
    case "System.Windows.Controls.Image":
        trgW_SubMenu();
        break;
    case "System.Windows.Shapes.Rectangle":
        subW = new WindowShape(this);
        subW.ShowDialog();
        break;
    case "System.Windows.Shapes.Ellipse":
        subW = new WindowShape(this);
        subW.ShowDialog();
        break;
    case "System.Windows.Shapes.Polygon":
        subW = new WindowShape(this);
        subW.ShowDialog();
        break;
    case "System.Windows.Shapes.Line":
        subW = new WindowShape(this);
        subW.ShowDialog();
        break;
    }
    subW = null;
}

public void trgW_SubMenu() {
    System.Windows.Controls.ContextMenu cm;
    cm = (System.Windows.Controls.ContextMenu)this.FindResource("ContextMenu0");
    cm.IsOpen = true;
}

/// <summary>
/// Menu items are told apart by Name: Item11 copies, Item12 and Item13 rotate by +15° and -15°
/// relative to the current angle, Item14 and Item15 bring to front or send to back, and Item16
/// deletes. Copy and delete close any open dialog first.
/// </summary>
private void ContextMenu0_Item_Click(object sender, RoutedEventArgs e) {
    MenuItem mi = (MenuItem)sender;
    switch(mi.Name) {
    case "Item11":
        if(subW != null) {
            subW.Close();
            subW = null;
        }
        trgW_Copy();
        break;
    case "Item12":
        trgW_Rotate(trgW, 15, 0);
        break;
    case "Item13":
        trgW_Rotate(trgW, -15, 0);
        break;
    case "Item14":
        trgW_ZOrder(1);
        break;
    case "Item15":
        trgW_ZOrder(-1);
        break;
    case "Item16":
        if(subW != null) {
            subW.Close();
            subW = null;
        }
        trgW_Delete();
        break;
    }
}

/// <summary>
/// F nonzero sets an absolute angle, normalised into 0–360 only when the wrapper has no
/// TransformGroup yet (-30 becomes 330, -400 becomes 0). F 0 adds to the existing RotateTransform
/// without normalising, so 350 plus 15 gives 365.
/// </summary>
private void trgW_Rotate(Grid gd, double a,int F) {
    RotateTransform rt;
    TransformGroup rts = gd.RenderTransform as TransformGroup;
    if(rts == null) {
        rt = new RotateTransform();
        if(F != 0) {
            if(a < 0) {
                a = 360 + a;
            }
            if(a > 360) {
                a = a - 360;
            }
            if(a < 0 || a > 360) {
                a = 0;
            }
        }
        rt.Angle = a;
        rts = new TransformGroup();
        rts.Children.Add(rt);
        gd.RenderTransform = rts;
        return;
    }
    if(rts.Children[0].GetType().ToString() == "System.Windows.Media.RotateTransform") {
        rt = (RotateTransform)rts.Children[0];
        if(F == 0) {
            a = rt.Angle + a;
        }
        rt.Angle = a;
    }
}

/// <summary>
/// Children order is both drawing order and save order, so re-inserting at index 0 sends the
/// wrapper to the back and at the end brings it to the front; any other F also places it at the
/// back.
/// </summary>
private void trgW_ZOrder(int F) {
    Grid tmpGD = trgW;
    CV1.Children.Remove(trgW);
    int Z = 0;
    switch (F) {
    case -1:
        Z = 0;
        break;
    case 1:
        Z = CV1.Children.Count;
        break;
    default:
        break;
    }
    CV1.Children.Insert(Z, tmpGD);
}

/// <summary>
/// Clones the selected wrapper, its content and its rotation at the same position, and makes the
/// clone trgW. Image clones share the original BitmapImage and temp file name, so both records
/// point at one file.
/// </summary>
private void trgW_Copy() {
    double A = 0;
    TransformGroup rts = trgW.RenderTransform as TransformGroup;
    if(rts != null && rts.Children[0].GetType().ToString() == "System.Windows.Media.RotateTransform") {
        A = ((RotateTransform)rts.Children[0]).Angle;
    }
    UIElement Elm = trgW.Children[0];
    switch(Elm.GetType().ToString()) {
    case "System.Windows.Controls.TextBlock":
        TextBlock tb = (TextBlock)Elm;
        // Visibility and Tag pass through as text, so a hidden TextBlock with character labels and
        // a fixed size both carry over to the clone.
        trgW = New_txtW(CV1, trgW.Width, trgW.Height, Canvas.GetLeft(trgW), Canvas.GetTop(trgW), tb.Text, tb.FontFamily.Source, tb.FontSize, tb.Visibility.ToString(), (tb.Tag == null) ? "" : tb.Tag.ToString(), tb.Foreground.ToString(), (tb.FontWeight == FontWeights.Normal) ? false : true, (tb.FontStyle == FontStyles.Normal) ? false : true, A);
        txtW_TATEGAKI_Clear(trgW, tb);
        if(tb.Visibility == Visibility.Hidden) {
            txtW_TATEGAKI_Add(trgW, tb);
        }
        trgW_Select(trgW);
        break;
    case "System.Windows.Controls.Image":
        Image img = (Image)Elm;
        trgW = New_imgW(CV1, img.Width, img.Height, Canvas.GetLeft(trgW), Canvas.GetTop(trgW), (BitmapImage)img.Source, img.Tag.ToString(), A);
        trgW_Select(trgW);
        break;
    case "System.Windows.Shapes.Rectangle":
        Rectangle rt = (Rectangle)Elm;
        trgW = New_ShapeW(CV1, trgW.Width, trgW.Height, Canvas.GetLeft(trgW), Canvas.GetTop(trgW));
        Add_rctW(trgW, trgW.Width, trgW.Height, rt.StrokeThickness, rt.Stroke.ToString(), rt.Fill.ToString(), rt.RadiusX, rt.RadiusY, A);
        trgW_Select(trgW);
        break;
    case "System.Windows.Shapes.Ellipse":
        Ellipse el = (Ellipse)Elm;
        trgW = New_ShapeW(CV1, trgW.Width, trgW.Height, Canvas.GetLeft(trgW), Canvas.GetTop(trgW));
        Add_ellW(trgW, trgW.Width, trgW.Height, el.StrokeThickness, el.Stroke.ToString(), el.Fill.ToString(), A);
        trgW_Select(trgW);
        break;
    case "System.Windows.Shapes.Polygon":
        Polygon cr = (Polygon)Elm;
        string tag = cr.Tag.ToString();
        string[] ary = tag.Split(',');
        trgW = New_ShapeW(CV1, trgW.Width, trgW.Height, Canvas.GetLeft(trgW), Canvas.GetTop(trgW));
        if(ary[0] != "0") {
            Add_starW(trgW, trgW.Width, trgW.Height, cr.StrokeThickness, cr.Stroke.ToString(), cr.Fill.ToString(), Double.Parse(ary[0]), Double.Parse(ary[1]), A);
        } else {
            Add_arrowW(trgW, trgW.Width, trgW.Height, cr.StrokeThickness, cr.Stroke.ToString(), cr.Fill.ToString(), A);
        }
        trgW_Select(trgW);
        break;
    case "System.Windows.Shapes.Line":
        Line ln = (Line)Elm;
        string tag2 = ln.Tag.ToString();
        if(tag2.Length < 7) {
            tag2 = "0,0,0,0";
        }
        string[] ary2 = tag2.Split(',');
        trgW = New_ShapeW(CV1, trgW.Width, trgW.Height, Canvas.GetLeft(trgW), Canvas.GetTop(trgW));
        Add_lineW(trgW, trgW.Width, trgW.Height, ln.StrokeThickness, ln.Stroke.ToString(), ary2[0] == "1" ? true : false, ary2[1] == "1" ? true : false, ary2[2] == "1" ? true : false, ary2[3] == "1" ? true : false, A);
        break;
    }
}

/// <summary>
/// Unhooks the handlers and removes the wrapper; an image's temp file stays until the next save
/// removes unreferenced files.
/// </summary>
private void trgW_Delete() {
    Grid gd = trgW;
    if(trgW.Parent == CV1) {
        gd.MouseLeftButtonDown -= new MouseButtonEventHandler(gd_MouseLeftButtonDown);
        gd.MouseLeftButtonUp -= new MouseButtonEventHandler(gd_MouseLeftButtonUp);
        gd.MouseRightButtonUp -= new MouseButtonEventHandler(gd_MouseRightButtonUp);
    }
    CV1.Children.Remove(gd);
    trgW = null;
    CV_CurBase.Visibility = Visibility.Collapsed;
}

private void menu_Print_Click(object sender, RoutedEventArgs e) {
    subW = new WindowPrint(this);
    subW.ShowDialog();
    subW = null;
}
#endregion

/// <summary>
/// The discard prompt only appears after a file has been chosen, and only when the page has
/// elements.
/// </summary>
private void menu_Open_Click(object sender, RoutedEventArgs e) {
    OpenFileDialog ofd = new OpenFileDialog();
    ofd.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    ofd.Filter = this.Title + "ファイル(*.nspop)|*.nspop";
    if (ofd.ShowDialog() == true) {
        if(CV1.Children.Count > 0) {
            if(MessageBox.Show("現在の編集を破棄しますか?", this.Title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No) {
                return;
            }
        }
        tmp_Extract(ofd.FileName);
        indexFile_Load();
    }
}

/// <summary>
/// Writes the index, which also prunes the temp folder, deletes any existing target because
/// ZipFile.CreateFromDirectory refuses to overwrite, then zips the folder. Any failure shows one
/// error message.
/// </summary>
private void menu_Save_Click(object sender, RoutedEventArgs e) {
    SaveFileDialog sfd = new SaveFileDialog();
    sfd.FileName = "無題";
    sfd.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    sfd.Filter = this.Title + "ファイル(*.nspop)|*.nspop";
    if (sfd.ShowDialog() == true) {
        try {
            if(!indexFile_Create()) {
                throw new IOException();
            }
            if(File.Exists(sfd.FileName))
            {
                File.Delete(sfd.FileName);
            }
            tmp_Compression(sfd.FileName);
        } catch {
            MessageBox.Show("保存できませんでした。", this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

private void tmp_Compression(string filePath) {
    // false excludes the base directory, so index.txt and the images sit at the root of the
    // archive.
    ZipFile.CreateFromDirectory(tmpFolder, filePath, CompressionLevel.Optimal, false);
}

/// <summary>
/// Replaces the temp folder with the archive's contents; after a failed extraction there is no
/// index, so the following indexFile_Load fails without showing a second message.
/// </summary>
private void tmp_Extract(string filePath) {
    tmpFolder_Clear();
    try {
        ZipFile.ExtractToDirectory(filePath, tmpFolder);
    } catch {
        MessageBox.Show("ファイルを開けませんでした。", this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}

private void tmpFolder_Clear() {
    if(Directory.Exists(tmpFolder)) {
        Directory.Delete(tmpFolder, true);
    }
}

#region __ read/write __
/// <summary>
/// Writes the index: a header line, "1", the paper name, the width and height in millimetres, and
/// five blank lines. Then, for each wrapper in drawing order, a 16-line record: type name, width,
/// height, left, top, nine type-specific lines at offsets 5–13, rotation at 14, and the terminator
/// ".._.._.". Returns false on any exception.
/// </summary>
private bool indexFile_Create() {
    List<string> imgLst = new List<string>();
    if(!Directory.Exists(tmpFolder)) {
        Directory.CreateDirectory(tmpFolder);
    }
    try {
        using(StreamWriter sw = new StreamWriter(indexFile, false)) {
            sw.WriteLine("[teldeVoFile.....]");
            sw.WriteLine("1");
            sw.WriteLine(CV1.Tag.ToString());
            sw.WriteLine((CV1.Width / PperMM).ToString());
            sw.WriteLine((CV1.Height / PperMM).ToString());
            sw.WriteLine("");
            sw.WriteLine("");
            sw.WriteLine("");
            sw.WriteLine("");
            sw.WriteLine("");
            for(int i = 0; i < CV1.Children.Count; i++) {
                Grid gd = (Grid)CV1.Children[i];
                double rotate = 0;
                TransformGroup rts = gd.RenderTransform as TransformGroup;
                if(rts != null && rts.Children[0].GetType().ToString() == "System.Windows.Media.RotateTransform") {
                    rotate = ((RotateTransform)rts.Children[0]).Angle;
                }
                switch(gd.Children[0].GetType().ToString()) {
                case "System.Windows.Controls.TextBlock":
                    TextBlock tb = (TextBlock)gd.Children[0];
                    sw.WriteLine("System.Windows.Controls.TextBlock");
                    sw.WriteLine(gd.Width.ToString());
                    sw.WriteLine(gd.Height.ToString());
                    sw.WriteLine(Canvas.GetLeft(gd).ToString());
                    sw.WriteLine(Canvas.GetTop(gd).ToString());
                    // Newlines are replaced by a marker so the text stays on one line and the
                    // record keeps its fixed length; loading swaps the marker back to CRLF.
                    sw.WriteLine(tb.Text.Replace("\r\n","\n").Replace("\r","\n").Replace("\n","< B R >"));
                    sw.WriteLine(tb.FontFamily.Source);
                    sw.WriteLine(tb.FontSize.ToString());
                    sw.WriteLine(tb.Foreground.ToString());
                    sw.WriteLine((tb.FontWeight == FontWeights.Normal) ? false.ToString() : true.ToString());
                    sw.WriteLine((tb.FontStyle == FontStyles.Normal) ? false.ToString() : true.ToString());
                    sw.WriteLine(tb.Visibility.ToString());
                    sw.WriteLine((tb.Tag == null) ? "" : tb.Tag.ToString());
                    sw.WriteLine("");
                    sw.WriteLine(rotate.ToString());
                    sw.WriteLine(".._.._.");
                    break;
                case "System.Windows.Controls.Image":
                    Image img = (Image)gd.Children[0];
                    // Collects the image file names still in use for the pruning step below.
                    imgLst.Add(img.Tag.ToString());
                    sw.WriteLine("System.Windows.Controls.Image");
                    sw.WriteLine(gd.Width.ToString());
                    sw.WriteLine(gd.Height.ToString());
                    sw.WriteLine(Canvas.GetLeft(gd).ToString());
                    sw.WriteLine(Canvas.GetTop(gd).ToString());
                    sw.WriteLine(img.Tag.ToString());
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine(rotate.ToString());
                    sw.WriteLine(".._.._.");
                    break;
                case "System.Windows.Shapes.Rectangle":
                    Rectangle rt = (Rectangle)gd.Children[0];
                    sw.WriteLine("System.Windows.Shapes.Rectangle");
                    sw.WriteLine(gd.Width.ToString());
                    sw.WriteLine(gd.Height.ToString());
                    sw.WriteLine(Canvas.GetLeft(gd).ToString());
                    sw.WriteLine(Canvas.GetTop(gd).ToString());
                    sw.WriteLine(rt.StrokeThickness.ToString());
                    sw.WriteLine(rt.Stroke.ToString());
                    sw.WriteLine(rt.Fill.ToString());
                    sw.WriteLine(rt.RadiusX.ToString());
                    sw.WriteLine(rt.RadiusY.ToString());
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine(rotate.ToString());
                    sw.WriteLine(".._.._.");
                    break;
                case "System.Windows.Shapes.Ellipse":
                    Ellipse el = (Ellipse)gd.Children[0];
                    sw.WriteLine("System.Windows.Shapes.Ellipse");
                    sw.WriteLine(gd.Width.ToString());
                    sw.WriteLine(gd.Height.ToString());
                    sw.WriteLine(Canvas.GetLeft(gd).ToString());
                    sw.WriteLine(Canvas.GetTop(gd).ToString());
                    sw.WriteLine(el.StrokeThickness.ToString());
                    sw.WriteLine(el.Stroke.ToString());
                    sw.WriteLine(el.Fill.ToString());
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine(rotate.ToString());
                    sw.WriteLine(".._.._.");
                    break;
                case "System.Windows.Shapes.Polygon":
                    Polygon cr = (Polygon)gd.Children[0];
                    string tag = cr.Tag.ToString();
                    sw.WriteLine("System.Windows.Shapes.Polygon");
                    sw.WriteLine(gd.Width.ToString());
                    sw.WriteLine(gd.Height.ToString());
                    sw.WriteLine(Canvas.GetLeft(gd).ToString());
                    sw.WriteLine(Canvas.GetTop(gd).ToString());
                    sw.WriteLine(cr.StrokeThickness.ToString());
                    sw.WriteLine(cr.Stroke.ToString());
                    sw.WriteLine(cr.Fill.ToString());
                    sw.WriteLine(tag);
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine(rotate.ToString());
                    sw.WriteLine(".._.._.");
                    break;
                case "System.Windows.Shapes.Line":
                    Line ln = (Line)gd.Children[0];
                    string tag2 = ln.Tag.ToString();
                    if(tag2.Length < 7) {
                        tag2 = "0,0,0,0";
                    }
                    sw.WriteLine("System.Windows.Shapes.Line");
                    sw.WriteLine(gd.Width.ToString());
                    sw.WriteLine(gd.Height.ToString());
                    sw.WriteLine(Canvas.GetLeft(gd).ToString());
                    sw.WriteLine(Canvas.GetTop(gd).ToString());
                    sw.WriteLine(ln.StrokeThickness.ToString());
                    sw.WriteLine(ln.Stroke.ToString());
                    sw.WriteLine(tag2);
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine(rotate.ToString());
                    sw.WriteLine(".._.._.");
                    break;
                }
            }
        }
        // Deletes every file in the temp folder except index.txt that no Image wrapper names, so
        // images from deleted wrappers or failed imports are not archived.
        FileInfo[] files = new DirectoryInfo(tmpFolder).GetFiles("*");
        for(int i = 0; i < files.Count(); i++) {
            if(files[i].Name != System.IO.Path.GetFileName(indexFile)) {
                int rv = 0;
                if(imgLst.Count > 0) {
                    for(int j = 0; j < imgLst.Count(); j++) {
                        if(imgLst[j] == files[i].Name) {
                            rv++;
                        }
                    }
                }
                if(rv == 0) {
                    File.Delete(tmpFolder + "\\" + files[i].Name);
                }
            }
        }
    } catch {
        return false;
    }
    return true;
}

/// <summary>
/// Clears the page, checks the header, applies the stored paper size, then reads records line by
/// line into ss by position. Each terminator builds one wrapper from ss[0]'s type name and resets
/// the position to 0. Unknown types and images whose file is missing are skipped.
/// </summary>
private bool indexFile_Load() {
    int j = 0;
    string[] ss = new string[20];
    CV1_Clear();
    try {
        using(StreamReader sr = new StreamReader(indexFile)) {
            if(sr.ReadLine() != "[teldeVoFile.....]") {
                return false;
            }
            sr.ReadLine();
            ss[0] = sr.ReadLine();
            ss[1] = sr.ReadLine();
            ss[2] = sr.ReadLine();
            // Width and height are in millimetres, matching what Set_CV1_Size expects:
            // "width,height" plus the paper name.
            Set_CV1_Size(ss[1] + "," + ss[2],ss[0]);
            sr.ReadLine();
            sr.ReadLine();
            sr.ReadLine();
            sr.ReadLine();
            sr.ReadLine();
            while(!sr.EndOfStream) {
                ss[j] = sr.ReadLine();
                if(ss[j] == ".._.._.") {
                    switch(ss[0]) {
                    case "System.Windows.Controls.TextBlock":
                        trgW = New_txtW(CV1, Double.Parse(ss[1]), Double.Parse(ss[2]), Double.Parse(ss[3]), Double.Parse(ss[4]), ss[5].Replace("< B R >", "\r\n"), ss[6], Double.Parse(ss[7]), ss[11], ss[12], ss[8], ss[9] == "True" ? true : false, ss[10] == "True" ? true : false, Double.Parse(ss[14]));
                        TextBlock tb = (TextBlock)trgW.Children[0];
                        txtW_TATEGAKI_Clear(trgW, tb);
                        if(tb.Visibility == Visibility.Hidden) {
                            txtW_TATEGAKI_Add(trgW, tb);
                        }
                        break;
                    case "System.Windows.Controls.Image":
                        if(File.Exists(tmpFolder + "\\" + ss[5]) == false) {
                            break;
                        }
                        BitmapImage bitmap = new BitmapImage();
                        var fs = File.OpenRead(tmpFolder + "\\" + ss[5]);
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = fs;
                        try {
                            bitmap.EndInit();
                        } finally {
                            fs.Close();
                        }
                        trgW = New_imgW(CV1, Double.Parse(ss[1]), Double.Parse(ss[2]), Double.Parse(ss[3]), Double.Parse(ss[4]), bitmap, ss[5], Double.Parse(ss[14]));
                        break;
                    case "System.Windows.Shapes.Rectangle":
                        trgW = New_ShapeW(CV1, Double.Parse(ss[1]), Double.Parse(ss[2]), Double.Parse(ss[3]), Double.Parse(ss[4]));
                        Add_rctW(trgW, trgW.Width, trgW.Height, Double.Parse(ss[5]),ss[6],ss[7],Double.Parse(ss[8]), Double.Parse(ss[9]), Double.Parse(ss[14]));
                        break;
                    case "System.Windows.Shapes.Ellipse":
                        trgW = New_ShapeW(CV1, Double.Parse(ss[1]), Double.Parse(ss[2]), Double.Parse(ss[3]), Double.Parse(ss[4]));
                        Add_ellW(trgW, trgW.Width, trgW.Height, Double.Parse(ss[5]), ss[6], ss[7], Double.Parse(ss[14]));
                        break;
                    case "System.Windows.Shapes.Polygon":
                        string tag = ss[8];
                        string[] ary = tag.Split(',');
                        trgW = New_ShapeW(CV1, Double.Parse(ss[1]), Double.Parse(ss[2]), Double.Parse(ss[3]), Double.Parse(ss[4]));
                        if(ary[0] != "0") {
                            Add_starW(trgW, trgW.Width, trgW.Height, Double.Parse(ss[5]), ss[6], ss[7], Double.Parse(ary[0]), Double.Parse(ary[1]), Double.Parse(ss[14]));
                        } else {
                            Add_arrowW(trgW, trgW.Width, trgW.Height, Double.Parse(ss[5]), ss[6], ss[7], Double.Parse(ss[14]));
                        }
                        break;
                    case "System.Windows.Shapes.Line":
                        string tag2 = ss[7];
                        if(tag2.Length < 7) {
                            tag2 = "0,0,0,0";
                        }
                        string[] ary2 = tag2.Split(',');
                        trgW = New_ShapeW(CV1, Double.Parse(ss[1]), Double.Parse(ss[2]), Double.Parse(ss[3]), Double.Parse(ss[4]));
                        Add_lineW(trgW, trgW.Width, trgW.Height, Double.Parse(ss[5]), ss[6], ary2[0] == "1" ? true : false, ary2[1] == "1" ? true : false, ary2[2] == "1" ? true : false, ary2[3] == "1" ? true : false, Double.Parse(ss[14]));
                        break;
                    default:
                        break;
                    }
                    j = 0;
                } else {
                    j++;
                    // Capping the position at 15 keeps an overlong record writing into slot 15
                    // instead of running past the 20-slot array.
                    if(j > 15) {
                        j = 15;
                    }
                }
            }
        }
    } catch {
        // A missing index (for example after a failed extraction) fails silently; a present but
        // unreadable one shows an error.
        if(File.Exists(indexFile)) {
            MessageBox.Show("ファイルを読み込めませんでした。", this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        trgW = null;
        return false;
    }
    // trgW was used as scratch while building, so it is reset and nothing is selected after
    // loading.
    trgW = null;
    return true;
}
#endregion

/// <summary>
/// Builds a 64-colour palette. First come nine greys, 0 to 224 in steps of 32 and then 255. Then
/// six ramps of nine colours each: red, yellow, green, cyan, blue and magenta. In each ramp the
/// main channels rise 96, 128, up to 255 and hold there, while the other channels rise 64, 128, 192
/// over the last three, e.g. red ends at (255,192,192). The transparent entry comes last.
/// </summary>
private List<Color> SetColLst() {
    int i;
    int cc;
    int cc2;
    List<Color>cl = new List<Color>();
    for(i = 0; i < 256 + 1; i = i + 32) {
        cc = i;
        if(cc > 255) {
            cc = 255;
        }
        cl.Add(Color.FromArgb(255, (byte)cc, (byte)cc, (byte)cc));
    }
    for(i = 0; i < 9; i++) {
        cc = (i * 32) + 32 * 3;
        cc2 = 0;
        if(cc > 255) {
            cc = 255;
        }
        if(i > 5) {
            cc2 = (i - 5) * 64;
        }
        cl.Add(Color.FromArgb(255, (byte)cc, (byte)cc2, (byte)cc2));
    }
    for(i = 0; i < 9; i++) {
        cc = (i * 32) + 32 * 3;
        cc2 = 0;
        if(cc > 255) {
            cc = 255;
        }
        if(i > 5) {
            cc2 = (i - 5) * 64;
        }
        cl.Add(Color.FromArgb(255, (byte)cc, (byte)cc, (byte)cc2));
    }
    for(i = 0; i < 9; i++) {
        cc = (i * 32) + 32 * 3;
        cc2 = 0;
        if(cc > 255) {
            cc = 255;
        }
        if(i > 5) {
            cc2 = (i - 5) * 64;
        }
        cl.Add(Color.FromArgb(255, (byte)cc2, (byte)cc, (byte)cc2));
    }
    for(i = 0; i < 9; i++) {
        cc = (i * 32) + 32 * 3;
        cc2 = 0;
        if(cc > 255) {
            cc = 255;
        }
        if(i > 5) {
            cc2 = (i - 5) * 64;
        }
        cl.Add(Color.FromArgb(255, (byte)cc2, (byte)cc, (byte)cc));
    }
    for(i = 0; i < 9; i++) {
        cc = (i * 32) + 32 * 3;
        cc2 = 0;
        if(cc > 255) {
            cc = 255;
        }
        if(i > 5) {
            cc2 = (i - 5) * 64;
        }
        cl.Add(Color.FromArgb(255, (byte)cc2, (byte)cc2, (byte)cc));
    }
    for(i = 0; i < 9; i++) {
        cc = (i * 32) + 32 * 3;
        cc2 = 0;
        if(cc > 255) {
            cc = 255;
        }
        if(i > 5) {
            cc2 = (i - 5) * 64;
        }
        cl.Add(Color.FromArgb(255, (byte)cc, (byte)cc2, (byte)cc));
    }
    cl.Add(transparentCol);
    return cl;
}

/// <summary>
/// Parses "#AARRGGBB" text as produced by Color and SolidColorBrush ToString, e.g. "#80FF0000"
/// gives alpha 128 and red 255. Anything shorter, such as "#RRGGBB", gives black, and non-hex
/// digits throw FormatException.
/// </summary>
private Color ConvCol_toColor(string str) {
    if(str.Length < 9) {
        return Colors.Black;
    }
    int col_A = Convert.ToInt32(str.Substring(1, 2), 16);
    int col_R = Convert.ToInt32(str.Substring(3, 2), 16);
    int col_G = Convert.ToInt32(str.Substring(5, 2), 16);
    int col_B = Convert.ToInt32(str.Substring(7, 2), 16);
    return Color.FromArgb((byte)col_A, (byte)col_R, (byte)col_G, (byte)col_B);
}

/// <summary>
/// Gathers the family name of every typeface that has a glyph typeface, preferring the current
/// culture's name and falling back to en-US, skipping duplicates, and returns the names sorted.
/// </summary>
private List<string> GetFontFamilies() {
    CultureInfo Japanese = System.Globalization.CultureInfo.CurrentCulture;
    CultureInfo English = new CultureInfo("en-US");
    List<string> fmi = new List<string>();
    foreach(FontFamily fm in Fonts.SystemFontFamilies) {
        foreach(Typeface tp in fm.GetTypefaces()) {
            GlyphTypeface gtp;
            tp.TryGetGlyphTypeface(out gtp);
            if(gtp != null) {
                string strF = gtp.Win32FamilyNames[Japanese] ?? gtp.Win32FamilyNames[English];
                if(!fmi.Contains(strF)) {
                    fmi.Add(strF);
                }
            }
        }
    }
    fmi.Sort();
    return fmi;
}
}
}
