/*
 * Runs a borderless WPF main window with a sidebar whose buttons map to page controls and
 * highlight bars through two button-keyed dictionaries. SelectNav restyles every nav button and
 * swaps the matching page into PageHost. Edge and corner hot zones forward mouse presses to
 * Windows as non-client hit tests, so the system runs its native resize. ApplyShellClip rebuilds a
 * rounded-rectangle clip for the shell on load, on every shell size change and on non-maximized
 * state changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using CellTool.Controls;

namespace CellTool
{
    public partial class MainWindow : Window
    {
        // ---- 无边框窗口缩放/拖动：HwndSource + WM_NCLBUTTONDOWN 系统直驱 ----
        private const int WM_NCLBUTTONDOWN = 0xA1;
        /// <summary>
        /// Each hit-test code is sent as wParam and tells Windows which border the press hit; for
        /// example, HTBOTTOMRIGHT (17) makes the system resize from the bottom-right corner.
        /// </summary>
        private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14,
                          HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17, HTCAPTION = 2;
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Maps the pressed hot-zone element to its hit-test code, then reports the press as if it
        /// landed on that window border, so Windows runs its own resize loop until the button is
        /// released.
        /// </summary>
        private void Resize_MouseDown(object sender, MouseButtonEventArgs e)
        {
            int ht = 0;
            if (sender == HzLeft) ht = HTLEFT;
            else if (sender == HzRight) ht = HTRIGHT;
            else if (sender == HzTop) ht = HTTOP;
            else if (sender == HzBottom) ht = HTBOTTOM;
            else if (sender == HzTL) ht = HTTOPLEFT;
            else if (sender == HzTR) ht = HTTOPRIGHT;
            else if (sender == HzBL) ht = HTBOTTOMLEFT;
            else if (sender == HzBR) ht = HTBOTTOMRIGHT;

            // A sender outside the eight zones leaves ht at 0, and the event stays unhandled.
            if (ht != 0 && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                // With no HwndSource the event is still marked handled, but nothing resizes.
                var src = PresentationSource.FromVisual(this) as HwndSource;
                if (src != null)
                    SendMessage(src.Handle, WM_NCLBUTTONDOWN, new IntPtr(ht), IntPtr.Zero);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Both maps are keyed by nav button, and a button may have a bar without a page.
        /// </summary>
        private readonly Dictionary<Button, UserControl> _pages = new Dictionary<Button, UserControl>();
        private readonly Dictionary<Button, Border> _bars = new Dictionary<Button, Border>();

        public MainWindow()
        {
            InitializeComponent();
            // Shell 尺寸变化时重算整窗裁剪（标题栏+侧栏+内容卡 一起是圆角，外角自然透明）
            Shell.SizeChanged += (_, __) => ApplyShellClip();
            // Before layout, Shell has zero size and ApplyShellClip returns early, so the clip is
            // built once sizes exist.
            Loaded += (_, __) => ApplyShellClip();
            // 最大化时还原为普通窗口，保持 16 圆角
            StateChanged += (_, __) =>
            {
                if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
                else ApplyShellClip();
            };
            // Matches the radius r used by the clip geometry.
            Shell.CornerRadius = new System.Windows.CornerRadius(16);
            LogoImg.Source = Logo.Image();  // 主页 Logo

            // 主页 + 子模块的具体页面
            _pages[NavHome] = new HomePage();
            // 电芯工具箱分组不显示：整组（分组按钮与子按钮容器）均隐藏
            GrpBbu.Visibility = Visibility.Collapsed;
            BbuBody.Visibility = Visibility.Collapsed;

            // Each page is created once and kept, so switching back shows the same instance with
            // its state intact.
            _pages[NavAnalyze] = new AnalyzePage();
            _pages[NavSplit] = new SplitPage();
            _pages[NavBatch] = new BatchPage();
            _pages[NavSummary] = new SummaryPage();
            _pages[NavBuild] = new BuildPage();

            _bars[NavHome] = BarHome;
            _bars[NavAnalyze] = BarAnalyze;
            _bars[NavSplit] = BarSplit;
            _bars[NavBatch] = BarBatch;
            _bars[NavSummary] = BarSummary;
            // Rename and Build get highlight bars even though their group is hidden; Rename has no
            // page, so selecting it would show an empty host.
            _bars[NavRename] = BarRename;
            _bars[NavBuild] = BarBuild;

            SelectNav(NavHome);
        }

        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b) SelectNav(b);
        }

        // 折叠/展开分组（模块1 加载 / 电芯工具箱）
        private void Grp_Click(object sender, RoutedEventArgs e)
        {
            // Any sender other than GrpLoad toggles the BBU group.
            bool isLoad = sender == GrpLoad;
            var body = isLoad ? LoadBody : BbuBody;
            var arw = isLoad ? ArwLoad : ArwBbu;
            // Both Collapsed and Hidden count as closed, so either one expands on click.
            bool show = body.Visibility != Visibility.Visible;
            body.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            arw.Text = show ? "▾" : "▸";
        }

        /// <summary>
        /// Restyles all seven buttons on every call rather than only the old and new selection.
        /// </summary>
        private void SelectNav(Button sel)
        {
            LogoLayer.Visibility = sel == NavHome ? Visibility.Visible : Visibility.Collapsed;

            var accent = (Brush)FindResource("BrushAccent");
            var selected = (Brush)FindResource("BrushSelected");
            var transparent = Brushes.Transparent;
            foreach (var btn in new[] { NavHome, NavAnalyze, NavSplit, NavBatch, NavSummary, NavRename, NavBuild })
            {
                bool isSel = btn == sel;
                // The selection background goes on the button's parent Panel, so a button not
                // inside a Panel gets no background change.
                if (btn.Parent is Panel p) p.Background = isSel ? selected : transparent;
                // Each unselected button gets a new dark grey brush on every call.
                btn.Foreground = isSel ? accent : new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
                if (_bars.ContainsKey(btn))
                    _bars[btn].Background = isSel ? accent : transparent;
            }

            // A button with no page, such as NavRename, clears the host instead of keeping the
            // previous page.
            PageHost.Content = _pages.ContainsKey(sel) ? _pages[sel] : null;
        }

        // ---- 外壳 16px 圆角：用 Clip 裁剪整窗（标题栏+侧栏+内容卡左下角一起圆）----
        private void ApplyShellClip()
        {
            // Guards against calls that come before the named elements exist or before layout has
            // given Shell a size.
            if (Shell == null) return;
            double w = Shell.ActualWidth, h = Shell.ActualHeight;
            if (w <= 0 || h <= 0) return;
            // 侧栏上下外边距 14px
            SidePanel.Margin = new Thickness(0, 14, 0, 14);
            ContentCard.Margin = new Thickness(0, 26, 10, 10);
            ContentCard.CornerRadius = new System.Windows.CornerRadius(18);
            const double r = 16;
            // Traces clockwise from (r,0) with four straight edges and four quarter arcs of radius
            // 16; with w=800 and h=600, the top edge runs from (16,0) to (784,0), then arcs to
            // (800,16).
            var geo = new System.Windows.Media.StreamGeometry();
            using (var gc = geo.Open())
            {
                gc.BeginFigure(new System.Windows.Point(r, 0), true, isClosed: true);
                gc.LineTo(new System.Windows.Point(w - r, 0), true, false);
                gc.ArcTo(new System.Windows.Point(w, r), new System.Windows.Size(r, r), 0,
                         false, System.Windows.Media.SweepDirection.Clockwise, true, false);
                gc.LineTo(new System.Windows.Point(w, h - r), true, false);
                gc.ArcTo(new System.Windows.Point(w - r, h), new System.Windows.Size(r, r), 0,
                         false, System.Windows.Media.SweepDirection.Clockwise, true, false);
                gc.LineTo(new System.Windows.Point(r, h), true, false);
                gc.ArcTo(new System.Windows.Point(0, h - r), new System.Windows.Size(r, r), 0,
                         false, System.Windows.Media.SweepDirection.Clockwise, true, false);
                gc.LineTo(new System.Windows.Point(0, r), true, false);
                gc.ArcTo(new System.Windows.Point(r, 0), new System.Windows.Size(r, r), 0,
                         false, System.Windows.Media.SweepDirection.Clockwise, true, false);
            }
            // Freezing makes the geometry immutable, which is why a new one is built on each size
            // change.
            geo.Freeze();
            Shell.Clip = geo;
        }

        private void DragBar_Down(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, and checking ChangedButton stops a
            // right-click made during a left press from starting a drag.
            if (e.LeftButton == MouseButtonState.Pressed && e.ChangedButton == MouseButton.Left)
                DragMove();
        }
        /// <summary>
        /// Minimizing goes through StateChanged, so the clip is also rebuilt.
        /// </summary>
        private void Min_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
