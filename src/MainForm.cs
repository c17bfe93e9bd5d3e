/*
 * Shows a window that lists the browser cookies found by a scan, filters them by search text and
 * flags, groups them into a list of sites, and deletes the cookies the user chooses. The
 * constructor creates the controls, BuildUi lays them out, Wire attaches the event handlers, and
 * the Shown event starts the first scan. ScanAsync runs CookieScan.Run on a worker thread and
 * stores the result in _all; ApplyFilter then rebuilds the site ListView and the cookie grid, and
 * both read VisiblePool. The flags _busy, _filtering and _rebuilding stop overlapping scans and
 * cleans and stop control events from feeding back into a rebuild. CleanAsync collects its
 * targets, asks for confirmation, runs LiveDelete.Run on a worker thread and then rescans, while a
 * two-second timer keeps the running-browser banner current.
 */
using System.IO;
using System.Net;
using System.Windows.Forms;
using CookieCleaner.Models;
using CookieCleaner.Services;

namespace CookieCleaner;

public sealed class MainForm : Form
{
    private readonly PictureBox _logo;
    private readonly Label _title;
    private readonly Label _subtitle;
    private readonly CheckBox _chkChrome;
    private readonly CheckBox _chkEdge;
    private readonly CheckBox _chkFirefox;
    private readonly Button _btnScan;
    private readonly Button _btnAutosize;
    private readonly Button _btnPaste;
    private readonly Button _btnHistory;
    private readonly Panel _searchFrame;
    private readonly TextBox _search;
    private readonly ContextMenuStrip _searchMenu;
    private readonly CheckBox _chkExpired;
    private readonly CheckBox _chkAuth;
    private readonly Panel _banner;
    private readonly Label _bannerText;
    private readonly FlowLayoutPanel _bannerButtons;
    private readonly ListView _domains;
    private readonly DataGridView _grid;
    private readonly Label _domainCaption;
    private readonly Label _cookieCaption;
    private readonly Panel _scanHint;
    private readonly Label _scanHintText;
    private readonly Label _status;
    private readonly Button _btnCleanSelected;
    private readonly Button _btnCleanSites;
    private readonly Button _btnCleanExpired;
    private readonly System.Windows.Forms.Timer _runTimer;
    /// <summary>
    /// Cookie list from the last successful scan, replaced as a whole on each scan. Every filter,
    /// the site list and the expired and checked-site cleanups start from this list.
    /// </summary>
    private List<CookieEntry> _all = new();
    /// <summary>
    /// True while a scan or a clean runs. ScanAsync queues a repeat scan when this is set, and
    /// CleanAsync simply returns.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set for the length of ApplyFilter, so nested calls return at once and the ListView handlers
    /// ignore the selection and check changes the rebuild causes.
    /// </summary>
    private bool _filtering;
    /// <summary>
    /// Set while RebuildDomains refills the site list, and left set for good by DetachListView once
    /// the form starts closing.
    /// </summary>
    private bool _rebuilding;
    /// <summary>
    /// Text of the single selected site row. Null or empty means the grid shows every cookie that
    /// passes the search and the flags.
    /// </summary>
    private string? _selectedHost;
    /// <summary>
    /// Assigned in BuildUi. LayoutSplit still checks it for null and for a created handle before
    /// touching it.
    /// </summary>
    private SplitContainer _split = null!;
    private LocalApiServer? _api;
    private Icon? _appIcon;
    /// <summary>
    /// Holds a grid column's DataPropertyName, and SortCookies switches on it. Any value it does
    /// not list sorts by Host.
    /// </summary>
    private string _sortProp = "Host";
    private bool _sortAsc = true;
    /// <summary>
    /// Site-list column index: 0 is the host, 1 the cookie count and 2 the browser letters,
    /// matching the switch in RebuildDomains.
    /// </summary>
    private int _siteSortCol = 1; // default: cookies, desc
    /// <summary>
    /// False by default, so the first site list is sorted by count in descending order.
    /// </summary>
    private bool _siteSortAsc;
    /// <summary>
    /// Set once LayoutSplit has placed the splitter. The DPI handler clears it so the splitter is
    /// placed again at the new scale.
    /// </summary>
    private bool _splitInited;
    /// <summary>
    /// Browser/profile labels of the profiles that reported an error. Rebuilt on each successful
    /// scan and read by ShowScanHint.
    /// </summary>
    private readonly List<string> _scanErrors = new();
    private Panel? _searchHost;
    /// <summary>
    /// Records a scan request that arrived while _busy was set. However many requests arrive during
    /// one run, they collapse into one rescan.
    /// </summary>
    private bool _scanAgain;
    /// <summary>
    /// Kept so UpdateStatus can keep showing the scan's empty-result explanation after later filter
    /// changes.
    /// </summary>
    private CookieScanResult? _lastScan;

    public MainForm()
    {
        _logo = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(100, 100),
            BackColor = Color.Transparent
        };

        _title = new Label
        {
            Text = "Cookie Cleaner",
            AutoSize = true,
            Font = Theme.UiSemibold(16f),
            ForeColor = Theme.AccentDark,
            Dock = DockStyle.Top,
            Padding = new Padding(0, 4, 0, 2)
        };

        _subtitle = new Label
        {
            Text = "Delete specific cookies. Not a full wipe. Stale login on one site? Clean that site only.",
            AutoSize = true,
            Dock = DockStyle.Top,
            Font = Theme.Ui(9.5f),
            ForeColor = Theme.Muted,
            TextAlign = ContentAlignment.TopLeft
        };

        // The three browser chips are check boxes drawn as toggle buttons. BuildUi checks all
        // three, so the first scan covers every browser.
        _chkChrome = Chip("Chrome");
        _chkEdge = Chip("Edge");
        _chkFirefox = Chip("Firefox");
        _btnScan = AccentButton("Scan cookies");
        _btnAutosize = OutlineButton("Autosize");
        _btnPaste = OutlineButton("Paste");
        _btnHistory = OutlineButton("History");

        _searchFrame = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(12, 6, 12, 6),
            MinimumSize = new Size(80, 32)
        };
        _search = new TextBox
        {
            PlaceholderText = "Search browser, profile, host, name, flags",
            Font = Theme.Ui(11f),
            BorderStyle = BorderStyle.None,
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            ForeColor = Theme.AccentDark
        };
        _searchMenu = new ContextMenuStrip();

        _chkExpired = new CheckBox { Text = "Expired only", AutoSize = true, Font = Theme.Ui(9.5f), ForeColor = Theme.Text, BackColor = Color.Transparent };
        _chkAuth = new CheckBox { Text = "Auth / session-like names", AutoSize = true, Font = Theme.Ui(9.5f), ForeColor = Theme.Text, BackColor = Color.Transparent };

        _banner = new Panel { Dock = DockStyle.Top, Visible = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 40) };
        _bannerText = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = Theme.Ui(9.5f),
            Padding = new Padding(12, 8, 8, 8)
        };
        _bannerButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoSize = true,
            Padding = new Padding(4, 4, 8, 4)
        };

        _domains = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            CheckBoxes = true,
            MultiSelect = false,
            HideSelection = false,
            BorderStyle = BorderStyle.FixedSingle,
            GridLines = true,
            Font = Theme.Ui(9.5f),
            HeaderStyle = ColumnHeaderStyle.Clickable
        };

        _grid = new DataGridView
        {
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AutoGenerateColumns = false,
            BackgroundColor = Theme.Surface,
            BorderStyle = BorderStyle.FixedSingle,
            CellBorderStyle = DataGridViewCellBorderStyle.Single,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            EnableHeadersVisualStyles = false,
            GridColor = Theme.Accent,
            MultiSelect = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            Font = Theme.Ui(9f)
        };

        _domainCaption = new Label { Text = "Sites", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.UiSemibold(10f), ForeColor = Theme.AccentDark, Padding = new Padding(8, 0, 0, 0) };
        _cookieCaption = new Label { Text = "Cookies", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.UiSemibold(10f), ForeColor = Theme.AccentDark, Padding = new Padding(8, 0, 0, 0) };
        _scanHint = new Panel { Dock = DockStyle.Top, Visible = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 40) };
        _scanHintText = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = Theme.Ui(9.5f),
            Padding = new Padding(12, 8, 12, 8)
        };
        _status = new Label { Text = "Scan to list cookies. Values are never shown or uploaded.", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Ui(9f), ForeColor = Theme.Muted, AutoEllipsis = true, Padding = new Padding(12, 4, 12, 4) };
        _btnCleanSelected = DangerButton("Clean selected cookies");
        _btnCleanSites = DangerButton("Clean checked sites");
        _btnCleanExpired = OutlineButton("Clean expired");
        // Ticks every 2000 ms. Each tick only calls RefreshBanner, so the banner follows browsers
        // as they start and exit.
        _runTimer = new System.Windows.Forms.Timer { Interval = 2000 };

        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScroll = true;
        Text = "Cookie Cleaner";
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(720, 520);
        // Sizes the window from the working area of the screen under the cursor: at most 24 px
        // smaller than that area, capped at 1600×1000, and never below MinimumSize.
        var work = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Example: a 1366×728 working area gives Width = max(720, min(1342, 1600)) = 1342 and
        // Height = max(520, min(704, 1000)) = 704, and the window is then centred with 12 px left
        // on each side.
        Width = Math.Max(MinimumSize.Width, Math.Min(work.Width - 24, 1600));
        Height = Math.Max(MinimumSize.Height, Math.Min(work.Height - 24, 1000));
        // These two checks only act when the working area is smaller than the size just chosen.
        // Even then, Math.Max keeps the window at its minimum of 720×520.
        if (Width > work.Width) Width = Math.Max(MinimumSize.Width, work.Width - 16);
        if (Height > work.Height) Height = Math.Max(MinimumSize.Height, work.Height - 16);
        // Centres the window in the working area. Math.Max stops a window larger than the area
        // from getting a negative offset.
        Location = new Point(work.Left + Math.Max(0, (work.Width - Width) / 2), work.Top + Math.Max(0, (work.Height - Height) / 2));
        // Screens smaller than 900×640 open maximized. For example, an 800×600 working area first
        // gives 776×576 and then maximizes.
        if (work.Width < 900 || work.Height < 640)
            WindowState = FormWindowState.Maximized;
        BackColor = Theme.WindowBg;
        Font = Theme.Ui(10f);
        ForeColor = Theme.Text;
        DoubleBuffered = true;
        KeyPreview = true;

        // TryLoadIcon sets the window icon and the _logo image. Its failures are only logged, so
        // the window still builds without these assets.
        TryLoadIcon();
        BuildUi();
        Wire();
        StartLocalApi();
        // Clears the site list and unhooks its handlers before the window is torn down, so
        // clearing items cannot raise selection events into half-disposed state.
        FormClosing += (_, _) => DetachListView();
        // _api stays null when StartLocalApi fails, so the null-conditional call skips the dispose
        // in that case.
        FormClosed += (_, _) => _api?.Dispose();
        AppLog.Info("MainForm constructed");
        // Mono's Form has no DpiChanged: the subscription sits in its own method, so that only this
        // call fails there and the window still opens.
        try { WatchDpiChanges(); } catch (TypeLoadException) { }
        void WatchDpiChanges() => DpiChanged += (_, _) =>
        {
            // Lets the next LayoutSplit place the splitter again, because the earlier distance was
            // measured at the old DPI.
            _splitInited = false;
            // BeginInvoke posts the relayout to the message queue, so it runs after the DPI change
            // handler returns rather than inside it.
            BeginInvoke(() =>
            {
                try { RelayoutChrome(); LayoutSplit(); }
                catch (Exception ex) { Program.Log(ex, dialog: false); }
            });
        };
        // Runs once the window is first visible. Each step has its own try, so a layout or banner
        // failure does not prevent the first scan.
        Shown += async (_, _) =>
        {
            try { RelayoutChrome(); } catch (Exception ex) { Program.Log(ex, dialog: false); }
            try { RefreshBanner(); } catch (Exception ex) { Program.Log(ex, dialog: false); }
            try { await ScanAsync(); } catch (Exception ex) { Program.Log(ex, dialog: false); }
        };
        // The tick handler is attached to the timer before the timer starts.
        _runTimer.Tick += (_, _) =>
        {
            try { RefreshBanner(); }
            catch (Exception ex) { Program.Log(ex, dialog: false); }
        };
        _runTimer.Start();
    }

    private void BuildUi()
    {
        // Two-column header: the logo column takes its own size and the title stack takes the rest
        // of the width.
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Theme.Header,
            Padding = new Padding(16, 12, 16, 12)
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _logo.Size = new Size(88, 88);
        _logo.Margin = new Padding(0, 4, 16, 4);
        _logo.Anchor = AnchorStyles.Top | AnchorStyles.Left;

        var titleStack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.Transparent
        };
        titleStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        titleStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        titleStack.Controls.Add(_title, 0, 0);
        titleStack.Controls.Add(_subtitle, 0, 1);

        header.Controls.Add(_logo, 0, 0);
        header.Controls.Add(titleStack, 1, 0);
        // Passes the header itself, because WrapSubtitle's fallback lookup goes through _title's
        // parents.
        header.Resize += (_, _) => WrapSubtitle(header);

        var menu = new MenuStrip
        {
            BackColor = Theme.Header,
            Font = Theme.Ui(9.5f),
            Padding = new Padding(8, 2, 0, 2)
        };
        var file = new ToolStripMenuItem("File");
        // The async lambda awaits ScanAsync, so a second menu click during a scan only queues one
        // rescan through _scanAgain.
        file.DropDownItems.Add("Scan", null, async (_, _) => await ScanAsync());
        file.DropDownItems.Add("Open backups folder", null, (_, _) => OpenBackups());
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add("Exit", null, (_, _) => Close());
        var help = new ToolStripMenuItem("Help");
        help.DropDownItems.Add("Privacy policy", null, (_, _) => OpenDoc("privacy.html"));
        help.DropDownItems.Add("Terms of use", null, (_, _) => OpenDoc("tos.html"));
        help.DropDownItems.Add("GitHub", null, (_, _) => OpenUrl("https://github.com/GalnozoOrg/CookieCleaner"));
        help.DropDownItems.Add("Open log folder", null, (_, _) => OpenLogs());
        help.DropDownItems.Add("Local Grok API", null, (_, _) => OpenLogs());
        help.DropDownItems.Add("Support", null, (_, _) => OpenDoc("support.html"));
        help.DropDownItems.Add("How to uninstall", null, (_, _) => ShowUninstallHelp());
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add("About", null, (_, _) => ShowAbout());
        menu.Items.Add(file);
        menu.Items.Add(help);
        // Setting MainMenuStrip makes this strip the form's main menu, which the form uses for
        // menu keyboard handling.
        MainMenuStrip = menu;

        // Three auto-sized rows: the browser chips with the scan buttons, the search box, and the
        // filter flags with the Paste and History buttons.
        var toolbar = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(16, 8, 16, 8),
            BackColor = Theme.WindowBg
        };
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        toolbar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        toolbar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        toolbar.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _chkChrome.Checked = true;
        _chkEdge.Checked = true;
        _chkFirefox.Checked = true;
        _btnAutosize.Padding = new Padding(10, 2, 10, 2);

        var browserRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 2, 0, 2)
        };
        // The Spacer panels add fixed horizontal gaps between the chips and the buttons inside the
        // wrapping flow row.
        browserRow.Controls.AddRange(new Control[] { _chkChrome, _chkEdge, _chkFirefox, Spacer(12), _btnScan, Spacer(8), _btnAutosize });

        _searchFrame.Paint += (_, e) =>
        {
            // The 2 px border is drawn at (1, 1) with the width and height reduced by 3, so the
            // whole pen stroke stays inside the panel's client area.
            using var pen = new Pen(Theme.Accent, 2f);
            e.Graphics.DrawRectangle(pen, 1, 1, _searchFrame.Width - 3, _searchFrame.Height - 3);
        };
        // Repaints the whole frame on resize, so the border is redrawn at the new edges instead of
        // leaving stale lines.
        _searchFrame.Resize += (_, _) => _searchFrame.Invalidate();
        _searchFrame.Controls.Add(_search);
        _search.GotFocus += (_, _) =>
        {
            _search.ForeColor = Theme.AccentDark;
            _search.BackColor = Color.White;
        };
        // The height here is only a starting value. RelayoutChrome sets it again from the search
        // font's measured height.
        _searchHost = new Panel
        {
            Dock = DockStyle.Top,
            Height = 42,
            MinimumSize = new Size(80, 36),
            BackColor = Color.Transparent,
            Padding = new Padding(0, 4, 0, 4)
        };
        _searchHost.Controls.Add(_searchFrame);

        _btnPaste.Margin = new Padding(16, 0, 0, 0);
        _btnHistory.Margin = new Padding(6, 0, 0, 0);
        _chkExpired.Margin = new Padding(0, 4, 16, 0);
        _chkAuth.Margin = new Padding(0, 4, 0, 0);
        var filterRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            BackColor = Color.Transparent
        };
        filterRow.Controls.Add(_chkExpired);
        filterRow.Controls.Add(_chkAuth);
        filterRow.Controls.Add(_btnPaste);
        filterRow.Controls.Add(_btnHistory);

        toolbar.Controls.Add(browserRow, 0, 0);
        toolbar.Controls.Add(_searchHost, 0, 1);
        toolbar.Controls.Add(filterRow, 0, 2);

        _banner.BackColor = Theme.WarnBg;
        _bannerText.ForeColor = Theme.WarnText;
        _bannerText.BackColor = Theme.WarnBg;
        // The text label fills the space left of the button flow, which is docked to the right.
        _banner.Controls.Add(_bannerText);
        _banner.Controls.Add(_bannerButtons);

        _scanHint.BackColor = Theme.WarnBg;
        _scanHintText.ForeColor = Theme.WarnText;
        _scanHintText.BackColor = Theme.WarnBg;
        _scanHint.Controls.Add(_scanHintText);

        // The Site column starts at the same 20-character cap that AutosizeColumns uses later.
        _domains.Columns.Add("Site", WidthForChars(20));
        _domains.Columns.Add("Cookies", 96);
        _domains.Columns.Add("Browsers", 110);
        _domains.BackColor = Theme.Surface;
        _domains.ForeColor = Theme.Text;
        // Adds the grid columns and styles. This must run before any DataSource is set, because
        // AutoGenerateColumns is off.
        StyleGrid();
        var domainHead = CaptionBar(_domainCaption);
        var cookieHead = CaptionBar(_cookieCaption);
        var sitesPane = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(1) };
        sitesPane.Controls.Add(_domains);
        _domains.Dock = DockStyle.Fill;
        sitesPane.Controls.Add(domainHead);
        var cookiesPane = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(1) };
        cookiesPane.Controls.Add(_grid);
        _grid.Dock = DockStyle.Fill;
        cookiesPane.Controls.Add(cookieHead);
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            SplitterWidth = 12,
            BackColor = Theme.Accent
        };
        _split.Panel1.Padding = new Padding(18, 10, 8, 16);
        _split.Panel2.Padding = new Padding(8, 10, 18, 16);
        _split.Panel1.Controls.Add(sitesPane);
        _split.Panel2.Controls.Add(cookiesPane);
        // Load runs once the handle exists, which LayoutSplit needs before it can set the splitter
        // distance.
        Load += (_, _) => LayoutSplit();
        // After the first successful placement, LayoutSplit does nothing on resize. The three Wrap
        // calls keep the wrapping labels within the new client width.
        Resize += (_, _) =>
        {
            LayoutSplit();
            WrapSubtitle();
            WrapBannerText();
            WrapScanHint();
        };

        var status = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Theme.Header,
            Padding = new Padding(12, 12, 16, 12)
        };
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        status.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        status.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(8, 2, 4, 2),
            BackColor = Color.Transparent
        };
        _btnCleanExpired.Margin = new Padding(0, 4, 10, 4);
        _btnCleanSites.Margin = new Padding(0, 4, 10, 4);
        _btnCleanSelected.Margin = new Padding(0, 4, 4, 4);
        actions.Controls.AddRange(new Control[] { _btnCleanExpired, _btnCleanSites, _btnCleanSelected });

        _status.Dock = DockStyle.Fill;
        _status.MinimumSize = new Size(80, 32);
        status.Controls.Add(_status, 0, 0);
        status.Controls.Add(actions, 1, 0);

        var footerRule = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border };
        // WinForms docks controls from the last one added to the first. So the menu takes the top
        // edge first, the status bar the bottom edge, then the header, the 1 px rule, the toolbar,
        // the banner and the scan hint stack downward, and the split fills what remains.
        Controls.Add(_split);
        Controls.Add(_scanHint);
        Controls.Add(_banner);
        Controls.Add(toolbar);
        Controls.Add(footerRule);
        Controls.Add(header);
        Controls.Add(status);
        Controls.Add(menu);
    }

    private void LayoutSplit()
    {
        // Does nothing once the splitter is placed or before the handle exists. Every early return
        // leaves _splitInited false, so a later Load or Resize tries again.
        if (_splitInited || _split is null || !_split.IsHandleCreated)
            return;
        int w = _split.ClientSize.Width;
        // Below 400 px there is no useful split, so the placement waits for a wider client area.
        if (w < 400)
            return;
        // The site pane gets 28% of the width, kept between 180 and 420 px. For example, w = 1000
        // gives preferred 280 and maxDist 1000 − 12 − 220 = 768, so dist = 280, while w = 2000 is
        // capped at 420.
        int preferred = Math.Min(420, Math.Max(180, w * 28 / 100));
        // Leaves at least 220 px for the cookie pane after the splitter.
        int maxDist = w - _split.SplitterWidth - 220;
        if (maxDist < 140)
            return;
        // Example: w = 500 gives preferred max(180, 140) = 180 and maxDist 268, so dist = 180.
        int dist = Math.Min(preferred, maxDist);
        try
        {
            _split.SplitterDistance = dist;
            // Only marked as done after the assignment succeeds. If the setter throws
            // InvalidOperationException, the next trigger retries.
            _splitInited = true;
        }
        catch (InvalidOperationException)
        {
        }
    }

    // Names and site/browser codes use the same max width (~20 characters).
    private static int WidthForChars(int chars)
    {
        // Requests outside 4–20 characters are clamped, so WidthForChars(30) returns the same
        // width as WidthForChars(20).
        int c = Math.Clamp(chars, 4, 20);
        using var f = Theme.Ui(9f);
        // Measures a run of 'm' characters in the 9 pt UI font and adds 28 px of margin. The font
        // is disposed by the using declaration.
        var size = TextRenderer.MeasureText(new string('m', c), f);
        return size.Width + 28;
    }

    private void AutosizeColumns()
    {
        // Every text column is capped at the width of 20 characters, however long its header or
        // cells are.
        int maxCols = WidthForChars(20);
        try
        {
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                if (c is DataGridViewCheckBoxColumn)
                {
                    // The check-box column gets a fixed 36 px and skips the measuring below.
                    c.Width = 36;
                    continue;
                }
                // Sets the column to AutoSizeMode.None before Width is assigned, so the new width
                // stays as set.
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                // Takes the larger of the framework's preferred width and MeasuredWidth, both for
                // the visible cells and for the header.
                int w = Math.Max(c.GetPreferredWidth(DataGridViewAutoSizeColumnMode.DisplayedCells, true), MeasuredWidth(c, header: false));
                int hdr = Math.Max(c.GetPreferredWidth(DataGridViewAutoSizeColumnMode.ColumnHeader, true), MeasuredWidth(c, header: true));
                // Example: a header needing 60 px, cells needing 200 px and a cap of 180 px give
                // min(180, max(68, 200)) = 180.
                c.Width = Math.Min(maxCols, Math.Max(hdr + 8, w));
            }

            if (_domains.Columns.Count >= 3)
            {
                // The Site column is raised to at least 140 px, fitted to its header, then kept
                // between 160 px and the cap. Columns 1 and 2 return to their BuildUi widths.
                _domains.Columns[0].Width = Math.Min(maxCols, Math.Max(140, _domains.Columns[0].Width));
                _domains.AutoResizeColumn(0, ColumnHeaderAutoResizeStyle.HeaderSize);
                _domains.Columns[0].Width = Math.Min(maxCols, Math.Max(160, _domains.Columns[0].Width));
                _domains.Columns[1].Width = 96;
                _domains.Columns[2].Width = 110;
            }
            AppLog.Info("Autosize columns cap=" + maxCols);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "AutosizeColumns");
        }
    }

    /// <summary>
    /// Mono's GetPreferredWidth answers about 5 px, so the header and the displayed cells are also
    /// measured in their fonts, with their padding and room for the sort glyph.
    /// </summary>
    private int MeasuredWidth(DataGridViewColumn c, bool header)
    {
        if (header)
        {
            var style = _grid.ColumnHeadersDefaultCellStyle;
            return TextRenderer.MeasureText(c.HeaderText, style.Font ?? _grid.Font).Width + style.Padding.Horizontal + 16;
        }
        int w = 0;
        // Only the rows currently on screen are measured. When no row is displayed,
        // FirstDisplayedScrollingRowIndex is −1, and the Math.Max turns that into 0.
        int first = Math.Max(0, _grid.FirstDisplayedScrollingRowIndex);
        // end is clamped to the row count, so a partially shown last row does not index past the
        // list.
        int end = Math.Min(_grid.Rows.Count, first + _grid.DisplayedRowCount(true));
        for (int r = first; r < end; r++)
            w = Math.Max(w, TextRenderer.MeasureText(_grid[c.Index, r].FormattedValue?.ToString() ?? "", _grid.Font).Width);
        // Adds the default cell padding and an 8 px margin to the widest measured text.
        return w + _grid.DefaultCellStyle.Padding.Horizontal + 8;
    }

    private void PasteSearch()
    {
        try
        {
            // Clipboard access can throw when another process holds the clipboard. The catch below
            // only logs a warning and leaves the search unchanged.
            if (!Clipboard.ContainsText())
                return;
            // Whitespace around the clipboard text is trimmed. When nothing is left, the search
            // box keeps its current text.
            var text = Clipboard.GetText()?.Trim();
            if (string.IsNullOrEmpty(text))
                return;
            // Setting Text raises TextChanged, which runs ApplyFilter, so the pasted text filters
            // at once.
            _search.Text = text;
            // Puts the caret at the end of the pasted text.
            _search.SelectionStart = _search.Text.Length;
            RememberSearch();
            _search.Focus();
            AppLog.Info("paste search");
        }
        catch (Exception ex)
        {
            AppLog.Warn("paste " + ex.Message);
        }
    }

    private void RememberSearch()
    {
        // Passes the search text as it stands, including empty text. What is kept is up to
        // SearchHistory.Remember.
        SearchHistory.Remember(_search.Text);
    }

    private void ShowSearchHistory()
    {
        // The menu is rebuilt from SearchHistory.Load each time it opens, so entries added since
        // the last open appear.
        _searchMenu.Items.Clear();
        var recent = SearchHistory.Load();
        if (recent.Count == 0)
        {
            // With no history, the menu shows one disabled placeholder item and no clear option.
            var empty = _searchMenu.Items.Add("(no history yet)");
            empty.Enabled = false;
        }
        else
        {
            foreach (var item in recent)
            {
                // Each handler captures its own item, because a foreach loop variable is fresh on
                // every pass. Setting Text filters through TextChanged but does not add to the
                // history again.
                _searchMenu.Items.Add(item, null, (_, _) =>
                {
                    _search.Text = item;
                    _search.Focus();
                    _search.SelectionStart = _search.Text.Length;
                });
            }
            _searchMenu.Items.Add(new ToolStripSeparator());
            _searchMenu.Items.Add("Clear history", null, (_, _) =>
            {
                // Deletes the history file by its path under AppLog.Dir. Any failure is ignored,
                // so the menu simply closes.
                try { System.IO.File.Delete(Path.Combine(AppLog.Dir, "search-history.txt")); }
                catch { /* ignore */ }
            });
        }
        // Opens the menu just below the History button.
        _searchMenu.Show(_btnHistory, new Point(0, _btnHistory.Height));
    }

    private void StyleGrid()
    {
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Theme.GridHeader,
            ForeColor = Theme.AccentDark,
            Font = Theme.UiSemibold(9f),
            SelectionBackColor = Theme.GridHeader,
            SelectionForeColor = Theme.AccentDark,
            Alignment = DataGridViewContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 6, 0)
        };
        _grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            Font = _grid.Font,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            SelectionBackColor = Theme.ChipOn,
            SelectionForeColor = Theme.AccentDark,
            Padding = new Padding(4, 2, 4, 2)
        };
        _grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
        {
            Font = _grid.Font,
            BackColor = Theme.GridAlt,
            ForeColor = Theme.Text,
            SelectionBackColor = Theme.ChipOn,
            SelectionForeColor = Theme.AccentDark
        };
        // Starting row height. RelayoutChrome raises it to fit larger fonts after DPI changes.
        _grid.RowTemplate.Height = 28;
        // Errors from binding or formatting are marked not to throw, so a bad cell value does not
        // bring up an exception.
        _grid.DataError += (_, e) => e.ThrowException = false;
        // Column 0 is the bound Selected check box. CellValueChanged and OnGridCellFilter both
        // treat index 0 as this column, so it must stay first.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            DataPropertyName = "Selected",
            HeaderText = "",
            Width = 34,
            Frozen = true,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        // Each width comes from WidthForChars, so columns start in proportion to the text they
        // usually hold.
        _grid.Columns.Add(TextCol("Browser", "Browser", WidthForChars(10)));
        _grid.Columns.Add(TextCol("ProfileName", "Profile", WidthForChars(20)));
        _grid.Columns.Add(TextCol("Host", "Host", WidthForChars(20)));
        _grid.Columns.Add(TextCol("Name", "Name", WidthForChars(20)));
        _grid.Columns.Add(TextCol("Path", "Path", WidthForChars(12)));
        _grid.Columns.Add(TextCol("ExpiresText", "Expires", WidthForChars(16)));
        _grid.Columns.Add(TextCol("FlagsText", "Flags", WidthForChars(18)));
        // Puts the initial arrow on the Host column, matching _sortProp's default.
        PaintGridSortGlyphs();
    }

    private static DataGridViewTextBoxColumn TextCol(string prop, string header, int width)
    {
        return new DataGridViewTextBoxColumn
        {
            DataPropertyName = prop,
            HeaderText = header,
            Tag = header,
            Width = width,
            ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.Programmatic
        };
    }

    private void Wire()
    {
        _btnScan.Click += async (_, _) => await ScanAsync();

        _search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Stops the Enter key from reaching the text box, where it would beep. TextChanged
                // has already filtered, so Enter mainly records the search in the history.
                e.SuppressKeyPress = true;
                RememberSearch();
                ApplyFilter(rebuildDomains: true);
            }
        };
        _chkExpired.CheckedChanged += (_, _) => ApplyFilter(rebuildDomains: true);
        _chkAuth.CheckedChanged += (_, _) => ApplyFilter(rebuildDomains: true);
        // Every keystroke rebuilds the site list and the grid from _all.
        _search.TextChanged += (_, _) => ApplyFilter(rebuildDomains: true);
        _btnPaste.Click += (_, _) => PasteSearch();
        _btnHistory.Click += (_, _) => ShowSearchHistory();
        _btnAutosize.Click += (_, _) => AutosizeColumns();
        _search.Leave += (_, _) => RememberSearch();

        _domains.SelectedIndexChanged += OnDomainSelected;
        _domains.ItemChecked += OnDomainChecked;
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Commits a check-box edit as soon as it is clicked, so CellValueChanged and the
            // status counts update straight away.
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) =>
        {
            // Only the check-box column changes the ticked count shown by UpdateStatus.
            if (e.ColumnIndex == 0)
                UpdateStatus();
        };
        _grid.ColumnHeaderMouseClick += OnGridHeaderClick;
        _grid.CellDoubleClick += OnGridCellFilter;
        _domains.ColumnClick += OnSiteHeaderClick;

        _btnCleanSelected.Click += async (_, _) => await CleanAsync(CleanMode.SelectedCookies);
        _btnCleanSites.Click += async (_, _) => await CleanAsync(CleanMode.CheckedSites);
        _btnCleanExpired.Click += async (_, _) => await CleanAsync(CleanMode.Expired);

        // KeyPreview is set in the constructor, so the form receives F5 and Ctrl+A before the
        // focused control.
        KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.F5)
                await ScanAsync();
            // Ctrl+A in the grid ticks every row currently bound. Cookies hidden by the filter are
            // not touched.
            if (e.Control && e.KeyCode == Keys.A && _grid.Focused)
            {
                foreach (DataGridViewRow row in _grid.Rows)
                    if (row.DataBoundItem is CookieEntry c) c.Selected = true;
                // Refresh redraws the rows so the newly set ticks appear.
                _grid.Refresh();
                UpdateStatus();
            }
        };
    }

    private async Task ScanAsync()
    {
        // A scan during another scan or a clean is not started. It is only remembered and run once
        // the current work finishes.
        if (_busy)
        {
            _scanAgain = true;
            return;
        }
        _busy = true;
        _btnScan.Enabled = false;
        _status.Text = "Scanning cookie databases…";
        _status.ForeColor = Theme.Muted;
        AppLog.Info($"scan start chrome={_chkChrome.Checked} edge={_chkEdge.Checked} firefox={_chkFirefox.Checked}");
        try
        {
            // The chip states are read on the UI thread before Task.Run, so the worker never
            // touches controls.
            var chrome = _chkChrome.Checked;
            var edge = _chkEdge.Checked;
            var firefox = _chkFirefox.Checked;
            var result = await Task.Run(() => CookieScan.Run(chrome, edge, firefox));
            // Code after the await runs back on the UI thread, so the fields and controls can be
            // updated directly.
            _lastScan = result;
            _all = result.Cookies;
            // _scanErrors is only rebuilt on success. After a failed scan it keeps the previous
            // list.
            _scanErrors.Clear();
            foreach (var p in result.Profiles.Where(p => p.Error != null))
                _scanErrors.Add($"{p.Kind} / {p.Name}");

            ApplyFilter(rebuildDomains: true);
            // BeginInvoke defers autosizing until the grid has been bound and laid out with the
            // new rows.
            _ = BeginInvoke(AutosizeColumns);
            ShowScanHint(result);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "ScanAsync");
            _status.Text = "Scan failed: " + ex.Message;
            _status.ForeColor = Theme.Danger;
            _scanHintText.Text = "Scan failed: " + ex.Message;
            _scanHint.Visible = true;
            WrapScanHint();
        }
        finally
        {
            // The finally block resets _busy before any queued rescan starts, so that rescan is
            // not itself queued again.
            _busy = false;
            _btnScan.Enabled = true;
            RefreshBanner();
            if (_scanAgain)
            {
                _scanAgain = false;
                // Runs the queued scan and awaits it. Requests made during that scan queue one
                // more run in the same way.
                await ScanAsync();
            }
        }
    }

    private void ShowScanHint(CookieScanResult result)
    {
        var count = result.Profiles.Count;
        if (result.Cookies.Count > 0)
        {
            _scanHint.Visible = false;
            // The plain success message is used only when no profile reported an error and the
            // result does not say a profile was locked.
            if (_scanErrors.Count == 0 && !result.AnyLocked)
            {
                _status.Text = $"Loaded {result.Cookies.Count:n0} cookies from {count} profile(s). Values are never shown.";
                _status.ForeColor = Theme.Muted;
            }
            else
            {
                // Lists each profile that was locked or failed, as "Kind / Name". When the list is
                // empty, the sentence ends after the counts, still in warning colour.
                var bad = result.Profiles
                    .Where(p => p.Locked || p.Error != null)
                    .Select(p => $"{p.Kind} / {p.Name}")
                    .ToList();
                _status.Text =
                    $"Loaded {result.Cookies.Count:n0} cookies from {count} profile(s). " +
                    (bad.Count > 0
                        ? "Could not finish: " + string.Join("; ", bad) + ". Close that browser and Scan cookies again."
                        : "");
                _status.ForeColor = Theme.WarnText;
            }

            // When cookies were found, the hint panel stays hidden and only the status line
            // reports problems.
            return;
        }

        // An empty result shows the scan's own explanation when it has one, and otherwise a
        // general message about closing the browsers. The status line repeats the hint in the
        // danger colour.
        _scanHintText.Text = string.IsNullOrWhiteSpace(result.EmptyExplanation)
            ? "No cookies were loaded. Close Chrome/Edge/Firefox if they are running, then click Scan cookies."
            : result.EmptyExplanation;
        _scanHint.Visible = true;
        WrapScanHint();
        _status.Text = _scanHintText.Text;
        _status.ForeColor = Theme.Danger;
    }

    private void OnDomainSelected(object? sender, EventArgs e)
    {
        // Ignores selection changes caused by ApplyFilter or RebuildDomains, so the grid is not
        // refreshed in the middle of a rebuild.
        if (_filtering || _rebuilding)
            return;
        try
        {
            // Clicking empty space clears the selection, which makes SafeSelectedHost return null,
            // so the grid shows every visible cookie.
            _selectedHost = SafeSelectedHost();
            AppLog.Info("domain selected=" + (_selectedHost ?? "(none)"));
            RefreshCookieGrid();
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "OnDomainSelected");
        }
    }

    private void OnDomainChecked(object? sender, ItemCheckedEventArgs e)
    {
        // Check changes during a rebuild are the code restoring earlier checks, so they do not
        // update the status.
        if (_filtering || _rebuilding)
            return;
        try { UpdateStatus(); }
        catch (Exception ex) { AppLog.Error(ex, "OnDomainChecked"); }
    }

    private string? SafeSelectedHost()
    {
        try
        {
            // Before the handle exists or while the list is empty, the previous host is kept, so a
            // rebuild in progress does not lose the selection.
            if (!_domains.IsHandleCreated || _domains.Items.Count == 0)
                return _selectedHost;
            // MultiSelect is off, so any count other than one means nothing is selected.
            if (_domains.SelectedIndices.Count != 1)
                return null;
            int index = _domains.SelectedIndices[0];
            // Guards against an index that no longer matches the item list.
            if (index < 0 || index >= _domains.Items.Count)
                return null;
            return _domains.Items[index].Text;
        }
        catch (Exception ex)
        {
            AppLog.Warn("SafeSelectedHost " + ex.Message);
            return _selectedHost;
        }
    }

    private HashSet<string> SafeCheckedHosts()
    {
        // Case-insensitive, so "Example.com" and "example.com" count as the same checked site.
        // Rows with empty text are skipped.
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Without a handle the set is returned empty.
            if (!_domains.IsHandleCreated)
                return hosts;
            foreach (ListViewItem item in _domains.Items)
            {
                if (item.Checked && !string.IsNullOrEmpty(item.Text))
                    hosts.Add(item.Text);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("SafeCheckedHosts " + ex.Message);
        }
        return hosts;
    }

    private void RebuildDomains()
    {
        // Sets the guard flag and unhooks both handlers during the refill. The finally block
        // always restores both, even after an exception.
        _rebuilding = true;
        _domains.SelectedIndexChanged -= OnDomainSelected;
        _domains.ItemChecked -= OnDomainChecked;
        try
        {
            // Builds the site rows from the search and flag filters while ignoring the selected
            // site, so the list still shows the other matching sites. Cookies with an empty
            // normalized host are left out.
            var rows = VisiblePool(ignoreDomainSelection: true)
                .Where(c => c.NormalizedHost.Length > 0)
                .GroupBy(c => c.NormalizedHost, StringComparer.OrdinalIgnoreCase)
                .Select(g => new DomainRow
                {
                    Host = g.Key,
                    Count = g.Count(),
                    ExpiredCount = g.Count(x => x.IsExpired),
                    Browsers = string.Join(" ", g.Select(x => x.Browser.ToString()[0]).Distinct().OrderBy(c => c))
                })
                .ToList();

            // Column 1 sorts by cookie count and column 2 by the browser letters, both with host
            // as the tie-break. Any other column sorts by host, case-insensitively.
            rows = _siteSortCol switch
            {
                1 => _siteSortAsc
                    ? rows.OrderBy(d => d.Count).ThenBy(d => d.Host).ToList()
                    : rows.OrderByDescending(d => d.Count).ThenBy(d => d.Host).ToList(),
                2 => _siteSortAsc
                    ? rows.OrderBy(d => d.Browsers).ThenBy(d => d.Host).ToList()
                    : rows.OrderByDescending(d => d.Browsers).ThenBy(d => d.Host).ToList(),
                _ => _siteSortAsc
                    ? rows.OrderBy(d => d.Host, StringComparer.OrdinalIgnoreCase).ToList()
                    : rows.OrderByDescending(d => d.Host, StringComparer.OrdinalIgnoreCase).ToList()
            };
            PaintSiteSortGlyphs();

            // The selection and the checks are captured before Items.Clear wipes them, and
            // restored by host text afterwards.
            var keep = _selectedHost;
            var checkedHosts = SafeCheckedHosts();
            AppLog.Info("RebuildDomains sites=" + rows.Count + " keep=" + (keep ?? "-"));

            _domains.BeginUpdate();
            try
            {
                // BeginUpdate holds off repainting while every row is replaced, and EndUpdate in
                // the finally block always resumes it.
                _domains.SelectedIndices.Clear();
                _domains.Items.Clear();
                foreach (var d in rows)
                {
                    var li = new ListViewItem(d.Host);
                    li.SubItems.Add(d.Count.ToString("n0"));
                    li.SubItems.Add(d.Browsers);
                    li.Tag = d;
                    _domains.Items.Add(li);
                    // A site checked before the rebuild is checked again if it is still listed.
                    // Checks on sites the filter hides are dropped.
                    if (checkedHosts.Contains(d.Host))
                        li.Checked = true;
                }
            }
            finally
            {
                _domains.EndUpdate();
            }

            _domainCaption.Text = $"Sites ({rows.Count:n0})";

            // The selection is restored only when the kept host is still among the rows. Otherwise
            // no row is selected.
            if (!string.IsNullOrEmpty(keep))
            {
                foreach (ListViewItem item in _domains.Items)
                {
                    if (string.Equals(item.Text, keep, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Selected = true;
                        item.EnsureVisible();
                        _selectedHost = item.Text; // row may have moved on sort
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "RebuildDomains");
        }
        finally
        {
            _domains.SelectedIndexChanged += OnDomainSelected;
            _domains.ItemChecked += OnDomainChecked;
            _rebuilding = false;
        }
    }

    /// <summary>Loaded cookies after search + flags, then the site filter unless it is ignored.</summary>
    private IEnumerable<CookieEntry> VisiblePool(bool ignoreDomainSelection)
    {
        // Builds a deferred LINQ pipeline over _all. Every condition must hold, and nothing runs
        // until the caller enumerates the result.
        IEnumerable<CookieEntry> pool = _all;
        string raw = _search.Text.Trim();
        // The search text is trimmed before matching, so text that is only spaces does not filter
        // anything.
        if (raw.Length > 0)
            pool = pool.Where(c => MatchesSearch(c, raw));
        if (_chkExpired.Checked)
            pool = pool.Where(c => c.IsExpired);
        if (_chkAuth.Checked)
            pool = pool.Where(c => c.IsAuthLike);
        // The site filter applies only when the caller does not ignore it and a host is selected.
        // The comparison is case-insensitive on NormalizedHost.
        if (!ignoreDomainSelection && !string.IsNullOrEmpty(_selectedHost))
            pool = pool.Where(c => string.Equals(c.NormalizedHost, _selectedHost, StringComparison.OrdinalIgnoreCase));
        return pool;
    }

    private void ApplyFilter(bool rebuildDomains)
    {
        // A call made while ApplyFilter is already running returns at once, for example a text
        // change set off during a rebuild. The outer call's results stand.
        if (_filtering)
            return;
        _filtering = true;
        try
        {
            // Only callers whose input can change the set of sites ask for a rebuild. The grid
            // refresh always follows.
            if (rebuildDomains)
                RebuildDomains();
            RefreshCookieGrid();
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "ApplyFilter");
        }
        finally
        {
            _filtering = false;
        }
    }

    private void RefreshCookieGrid()
    {
        try
        {
            // The pool is turned into a list once, so the grid binds to a fixed snapshot.
            // UpdateStatus and Rows read that same list back through DataSource.
            var list = SortCookies(VisiblePool(ignoreDomainSelection: false)).ToList();

            // Clearing DataSource first makes the grid drop its old binding before it binds the
            // new list.
            _grid.DataSource = null;
            _grid.DataSource = list;
            // Rebinding can reset the column headers, so the sort arrows are drawn again.
            PaintGridSortGlyphs();

            var scope = string.IsNullOrEmpty(_selectedHost) ? "all visible" : _selectedHost;
            _cookieCaption.Text = $"Cookies ({list.Count:n0}) — {scope}";
            UpdateStatus();
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "RefreshCookieGrid");
        }
    }

    private void UpdateStatus()
    {
        try
        {
            // While the last scan found nothing and gave an explanation, that explanation stays in
            // the status line in place of the counts.
            if (_all.Count == 0 && _lastScan != null && !string.IsNullOrWhiteSpace(_lastScan.EmptyExplanation))
            {
                _status.Text = _lastScan.EmptyExplanation;
                _status.ForeColor = Theme.Danger;
                return;
            }
            // DataSource is null before the first bind, and the status then keeps its starting
            // prompt.
            var rows = _grid.DataSource as List<CookieEntry>;
            if (rows is null)
            {
                _status.Text = "Scan to list cookies. Values are never shown or uploaded.";
                return;
            }

            int sel = rows.Count(r => r.Selected);
            int sites = 0;
            try { sites = SafeCheckedHosts().Count; } catch { /* ignore */ }
            // The expired count covers the whole last scan, not just the rows shown. Example:
            // "1,240 shown · 3 cookie(s) ticked · 1 site(s) checked · 57 expired in last scan".
            int expired = _all.Count(c => c.IsExpired);
            _status.Text = $"{rows.Count:n0} shown · {sel} cookie(s) ticked · {sites} site(s) checked · {expired:n0} expired in last scan";
            _status.ForeColor = Theme.Muted;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "UpdateStatus");
        }
    }

    /// <summary>Search matches any field in the list.</summary>
    private static bool MatchesSearch(CookieEntry c, string raw)
    {
        // Checks each displayed field in turn with a case-insensitive substring match and returns
        // on the first hit.
        if (c.Browser.ToString().Contains(raw, StringComparison.OrdinalIgnoreCase))
            return true;
        if (c.ProfileName.Contains(raw, StringComparison.OrdinalIgnoreCase))
            return true;
        if (c.Host.Contains(raw, StringComparison.OrdinalIgnoreCase))
            return true;
        if (c.NormalizedHost.Contains(raw, StringComparison.OrdinalIgnoreCase))
            return true;
        if (c.Name.Contains(raw, StringComparison.OrdinalIgnoreCase))
            return true;
        if (c.Path.Contains(raw, StringComparison.OrdinalIgnoreCase))
            return true;
        if (c.ExpiresText.Contains(raw, StringComparison.OrdinalIgnoreCase))
            return true;
        if (c.FlagsText.Contains(raw, StringComparison.OrdinalIgnoreCase))
            return true;
        // As a last resort, tries the value DomainMatch.ExtractDomain returns for the input. It is
        // used only when it is non-empty and differs from the trimmed, lowercased input, because
        // input it leaves unchanged was already tested against the hosts above.
        var hostLabel = DomainMatch.ExtractDomain(raw);
        return hostLabel.Length > 0
               && hostLabel != raw.Trim().ToLowerInvariant()
               && c.NormalizedHost.Contains(hostLabel, StringComparison.OrdinalIgnoreCase);
    }

    private IEnumerable<CookieEntry> SortCookies(IEnumerable<CookieEntry> q)
    {
        // Returns a deferred ordering. RefreshCookieGrid enumerates it once into the list that the
        // grid binds to.
        return _sortProp switch
        {
            "Browser" => (_sortAsc ? q.OrderBy(c => c.Browser.ToString()) : q.OrderByDescending(c => c.Browser.ToString())),
            "ProfileName" => (_sortAsc ? q.OrderBy(c => c.ProfileName) : q.OrderByDescending(c => c.ProfileName)),
            "Name" => (_sortAsc ? q.OrderBy(c => c.Name) : q.OrderByDescending(c => c.Name)),
            "Path" => (_sortAsc ? q.OrderBy(c => c.Path) : q.OrderByDescending(c => c.Path)),
            "ExpiresText" => (_sortAsc ? q.OrderBy(c => c.IsSession).ThenBy(c => c.ExpiresUtc ?? DateTime.MinValue) : q.OrderByDescending(c => c.IsSession).ThenByDescending(c => c.ExpiresUtc ?? DateTime.MinValue)),
            "FlagsText" => (_sortAsc ? q.OrderBy(c => c.FlagsText) : q.OrderByDescending(c => c.FlagsText)),
            _ => (_sortAsc ? q.OrderBy(c => c.Host) : q.OrderByDescending(c => c.Host))
        };
    }

    private void OnGridHeaderClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // The header row's check-box column and any out-of-range index leave the sort unchanged.
        if (e.ColumnIndex < 0 || e.ColumnIndex >= _grid.Columns.Count)
            return;
        string prop = _grid.Columns[e.ColumnIndex].DataPropertyName;
        if (string.IsNullOrEmpty(prop) || prop == "Selected")
            return;
        // Clicking the sorted column again reverses its direction. Clicking a new column starts it
        // in ascending order.
        if (string.Equals(_sortProp, prop, StringComparison.Ordinal))
            _sortAsc = !_sortAsc;
        else
        {
            _sortProp = prop;
            _sortAsc = true;
        }

        AppLog.Info("grid sort " + _sortProp + (_sortAsc ? " asc" : " desc"));
        RefreshCookieGrid();
    }

    private void OnGridCellFilter(object? sender, DataGridViewCellEventArgs e)
    {
        // Row −1 is the header and column 0 is the check box, so double-clicks there do nothing.
        if (e.RowIndex < 0 || e.ColumnIndex <= 0)
            return;
        var txt = _grid[e.ColumnIndex, e.RowIndex].Value?.ToString()?.Trim();
        // Empty cells and cells showing "—" are not copied into the search.
        if (string.IsNullOrEmpty(txt) || txt == "—")
            return;
        AppLog.Info("grid filter click " + txt);
        // Setting the search text raises TextChanged, which filters the site list and the grid to
        // that value.
        _search.Text = txt;
    }

    private void OnSiteHeaderClick(object? sender, ColumnClickEventArgs e)
    {
        // Same toggle rule as the grid. Because the default is column 1 descending, the first
        // click on Cookies switches it to ascending.
        if (e.Column == _siteSortCol)
            _siteSortAsc = !_siteSortAsc;
        else
        {
            _siteSortCol = e.Column;
            _siteSortAsc = true;
        }

        AppLog.Info("site sort col=" + _siteSortCol + (_siteSortAsc ? " asc" : " desc"));
        ApplyFilter(rebuildDomains: true);
    }

    private void PaintGridSortGlyphs()
    {
        foreach (DataGridViewColumn c in _grid.Columns)
        {
            string prop = c.DataPropertyName;
            // Uses the arrow-free text kept in Tag. Columns without a Tag fall back to HeaderText
            // with any arrow stripped.
            string baseText = (c.Tag as string) ?? c.HeaderText.Replace(" ▲", "").Replace(" ▼", "");
            if (string.IsNullOrEmpty(prop) || prop == "Selected")
                c.HeaderText = baseText;
            else
                c.HeaderText = baseText + (prop == _sortProp ? (_sortAsc ? " ▲" : " ▼") : "");
        }
    }

    private void PaintSiteSortGlyphs()
    {
        // The site list's headers are rebuilt from fixed names, so only the sorted column carries
        // an arrow.
        string[] baseNames = { "Site", "Cookies", "Browsers" };
        for (int i = 0; i < _domains.Columns.Count && i < baseNames.Length; i++)
        {
            string glyph = i == _siteSortCol ? (_siteSortAsc ? " ▲" : " ▼") : "";
            _domains.Columns[i].Text = baseNames[i] + glyph;
        }
    }

    private void DetachListView()
    {
        try
        {
            // Leaves _rebuilding set and both handlers detached on purpose. It runs only while the
            // form is closing.
            _rebuilding = true;
            _domains.SelectedIndexChanged -= OnDomainSelected;
            _domains.ItemChecked -= OnDomainChecked;
            _domains.BeginUpdate();
            _domains.SelectedIndices.Clear();
            _domains.Items.Clear();
            _domains.EndUpdate();
            AppLog.Info("ListView detached");
        }
        catch (Exception ex)
        {
            AppLog.Warn("DetachListView " + ex.Message);
        }
    }

    private async Task CleanAsync(CleanMode mode)
    {
        // A clean requested during a scan or another clean is dropped, not queued.
        if (_busy)
            return;

        // Ticked cookies are taken from the rows currently bound, so ticked cookies the filter
        // hides are not deleted. Checked sites and expired cookies are taken from all of _all,
        // whatever the filters are.
        var targets = mode switch
        {
            CleanMode.SelectedCookies => Rows().Where(c => c.Selected).ToList(),
            CleanMode.CheckedSites => TargetsForCheckedSites(),
            CleanMode.Expired => _all.Where(c => c.IsExpired).ToList(),
            _ => new List<CookieEntry>()
        };
        // An empty target set shows a hint that depends on the mode and never opens the
        // confirmation.
        if (targets.Count == 0)
        {
            MessageBox.Show(this,
                mode == CleanMode.CheckedSites
                    ? "Check one or more sites in the left list first."
                    : mode == CleanMode.SelectedCookies
                        ? "Tick the cookies you want to delete in the table (first column)."
                        : "No expired cookies in the last scan.",
                "Cookie Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Distinct non-empty hosts in default string order. Targets with an empty host count as
        // cookies but not as sites.
        var siteNames = targets.Select(t => t.NormalizedHost)
                            .Where(s => s.Length > 0)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(s => s)
                            .ToList();
        // Lists at most eight sites. For example, 11 sites show eight names and then "… +3 more".
        var siteSummary = siteNames.Count <= 8
            ? string.Join("\n", siteNames)
            : string.Join("\n", siteNames.Take(8)) + $"\n… +{siteNames.Count - 8} more";

        // The running browsers are read once, when the dialog opens, and are only named in the
        // message.
        var running = string.Join(", ", BrowserProcess.RunningKinds());
        var ok = MessageBox.Show(this,
            $"Delete {targets.Count:n0} cookie(s) from {siteNames.Count} site(s)?\n\n" +
            $"{siteSummary}\n\n" +
            "Chrome/Edge/Firefox stay open. Cookie values are never read.\n" +
            (running.Length > 0 ? $"Running now: {running}. Refresh the site after delete.\n" : "") +
            "A disk backup is saved first.",
            "Confirm cleanup", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
        if (ok != DialogResult.OK)
            return;

        _busy = true;
        // Disables the scan and clean buttons while the delete runs on a worker thread, on top of
        // the _busy guard.
        SetActionsEnabled(false);
        _status.Text = "Deleting cookies (browsers stay open)…";
        AppLog.Info("GUI clean sites=" + siteNames.Count + " rows=" + targets.Count);
        try
        {
            var result = await Task.Run(() => LiveDelete.Run(targets));
            var msg = $"Deleted {result.DiskDeleted:n0} on disk";
            if (result.CdpOrigins > 0)
                msg += $", live-cleared {result.CdpOrigins} origin(s)";
            msg += ". Browsers were not closed.";
            if (result.Notes.Count > 0)
                msg += " " + string.Join(" ", result.Notes);
            _status.Text = msg;
            // Success colour when anything was deleted on disk or live-cleared. Otherwise the
            // danger colour, even without an exception.
            _status.ForeColor = (result.DiskDeleted > 0 || result.CdpOrigins > 0) ? Theme.Ok : Theme.Danger;
            AppLog.Info("GUI clean done " + msg);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "GUI clean");
            MessageBox.Show(this,
                "Could not delete cookies.\n\n" + ex.Message,
                "Delete failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _status.Text = "Delete failed: " + ex.Message;
            _status.ForeColor = Theme.Danger;
        }
        finally
        {
            // _busy is cleared before the rescan below, so that rescan runs at once instead of
            // being queued.
            _busy = false;
            SetActionsEnabled(true);
        }

        // Rescans after both success and failure, so the lists match what is now on disk.
        await ScanAsync();
    }

    private List<CookieEntry> TargetsForCheckedSites()
    {
        var hosts = SafeCheckedHosts();
        if (hosts.Count == 0)
            return new List<CookieEntry>();
        // Matches the checked hosts against NormalizedHost through the case-insensitive set.
        return _all.Where(c => hosts.Contains(c.NormalizedHost)).ToList();
    }

    private List<CookieEntry> Rows()
    {
        // Returns the snapshot list that RefreshCookieGrid bound, or an empty list before the
        // first bind.
        return _grid.DataSource as List<CookieEntry> ?? new List<CookieEntry>();
    }

    private void SetActionsEnabled(bool on)
    {
        _btnScan.Enabled = on;
        _btnCleanSelected.Enabled = on;
        _btnCleanSites.Enabled = on;
        _btnCleanExpired.Enabled = on;
    }

    private void RefreshBanner()
    {
        var running = BrowserProcess.RunningKinds();
        // The buttons are recreated on every refresh, one per running browser, so the list tracks
        // processes that start or exit. The old buttons are disposed with their own fonts.
        var old = _bannerButtons.Controls.Cast<Control>().ToList();
        _bannerButtons.Controls.Clear();
        // Each font is read before its button is disposed, then disposed itself.
        foreach (var c in old) { var font = c.Font; c.Dispose(); font.Dispose(); }
        // With no browser running, the banner is hidden after the old buttons have been removed.
        if (running.Count == 0)
        {
            _banner.Visible = false;
            return;
        }

        _bannerText.Text = string.Join(", ", running) +
            " is running — cookie files may be locked for listing. Close the browser to load every profile. After a clean, refresh the site (the browser stays open unless you close it here).";
        // Caps the label width before the banner is shown, so the long text wraps beside the
        // buttons.
        WrapBannerText();
        foreach (var kind in running)
        {
            var b = OutlineButton("Close " + kind);
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.Padding = new Padding(8, 2, 8, 4);
            b.Margin = new Padding(6, 4, 6, 6);
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.Click += (_, _) =>
            {
                // Shows the text that BrowserProcess.Close returns. The colour depends on whether
                // that browser is still running afterwards.
                _status.Text = BrowserProcess.Close(kind);
                _status.ForeColor = BrowserProcess.IsRunning(kind) ? Theme.Danger : Theme.Ok;
                // Rebuilds the banner straight away instead of waiting for the next timer tick.
                RefreshBanner();
            };
            _bannerButtons.Controls.Add(b);
        }

        _banner.Visible = true;
    }

    private void StartLocalApi()
    {
        try
        {
            _api = new LocalApiServer();
            // The handler skips messages that arrive after the form is disposed or before its
            // handle exists. Otherwise BeginInvoke runs the status update on the UI thread.
            _api.Activity += msg =>
            {
                if (IsDisposed || !IsHandleCreated)
                    return;
                BeginInvoke(() =>
                {
                    _status.Text = msg;
                    _status.ForeColor = Theme.Ok;
                });
            };
            _api.Start();
            AppLog.Info("local API started :17321");
        }
        catch (Exception ex)
        {
            // If starting fails, the error goes to both logs and the status line, and the window
            // keeps working with _api left null.
            AppLog.Error(ex, "StartLocalApi");
            Program.Log(ex, dialog: false);
            _status.Text = "Local Grok API failed to bind 127.0.0.1:17321 — " + ex.Message;
            _status.ForeColor = Theme.Danger;
        }
    }

    private void TryLoadIcon()
    {
        ShowIcon = true;
        ShowInTaskbar = true;
        try
        {
            string icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            string pngPath = Path.Combine(AppContext.BaseDirectory, "Assets", "icon.png");
            // Uses app.ico when it exists. Otherwise the window icon is converted from icon.png
            // through a GDI icon handle.
            if (File.Exists(icoPath))
            {
                _appIcon = new Icon(icoPath);
                Icon = _appIcon;
                AppLog.Info("window icon from app.ico");
            }
            else if (File.Exists(pngPath))
            {
                // The bitmap is disposed after GetHicon, while the icon built from that handle is
                // kept in _appIcon.
                using var bmp = new Bitmap(pngPath);
                var hIcon = bmp.GetHicon();
                _appIcon = Icon.FromHandle(hIcon);
                Icon = _appIcon;
                AppLog.Info("window icon from icon.png");
            }
            else
            {
                AppLog.Warn("no app.ico or icon.png next to exe");
            }

            string headerPath = Path.Combine(AppContext.BaseDirectory, "Assets", "logo-header.png");
            string logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
            // The header logo is chosen from logo-header.png, then logo.png, then icon.png. If
            // none exists, no image is set.
            string header = File.Exists(headerPath) ? headerPath : (File.Exists(logoPath) ? logoPath : pngPath);
            if (File.Exists(header))
            {
                // Image.FromFile keeps the file locked while the image is alive, so the image is
                // copied into a new Bitmap and the source is disposed.
                using var src = Image.FromFile(header);
                _logo.Image = new Bitmap(src);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "TryLoadIcon");
        }
    }

    private static void OpenBackups()
    {
        // Creates the backup folder first, so the shell has an existing folder to open.
        Directory.CreateDirectory(CookieStore.BackupRoot);
        OpenUrl(CookieStore.BackupRoot);
    }

    private static void OpenLogs()
    {
        // Opens the CookieCleaner folder under the local application data folder, creating it if
        // needed.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CookieCleaner");
        Directory.CreateDirectory(dir);
        OpenUrl(dir);
    }

    private static void OpenDoc(string file)
    {
        // Looks for the document first in a docs folder next to the executable, then in a docs
        // folder five directories above it. The first match opens.
        foreach (var path in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, "docs", file),
                     Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "docs", file))
                 })
        {
            if (File.Exists(path))
            {
                OpenUrl(path);
                return;
            }
        }
        // Tells the user when the document is in neither place.
        MessageBox.Show("Could not find " + file + ". See the project docs folder.", "Cookie Cleaner");
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell open folders, files and web links with their default
            // handlers. In .NET it must be set for anything that is not an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Launch failures are shown in a message box and do not escape to the menu handler.
            MessageBox.Show(ex.Message, "Cookie Cleaner");
        }
    }

    private static string ProductVersion =>
        typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "1.0.2";

    private void RelayoutChrome()
    {
        if (_searchHost is not null)
        {
            // The search box height is the measured "Ag" text height plus 18 px, at least 36 px.
            // For example, a 20 px font height gives 38 px.
            var h = Math.Max(36, TextRenderer.MeasureText("Ag", _search.Font).Height + 18);
            _searchHost.Height = h;
            _searchHost.MinimumSize = new Size(80, h);
        }

        // Row height follows the grid font plus 12 px, never below the starting 28 px.
        _grid.RowTemplate.Height = Math.Max(28, _grid.Font.Height + 12);
        WrapSubtitle();
        WrapBannerText();
        WrapScanHint();
        _searchFrame.Invalidate();
    }

    private void WrapSubtitle(Control? header = null)
    {
        // When no header is passed, it is found as the title's grandparent: the label sits in the
        // title stack, which sits in the header.
        var root = header ?? _title.Parent?.Parent;
        int avail = 480;
        // Before the title is parented the width stays 480 px. After that it is the header width
        // minus the logo and a 48 px margin, at least 160 px. For example, 1000 − 88 − 48 = 864.
        if (root is not null)
            avail = Math.Max(160, root.ClientSize.Width - _logo.Width - 48);
        // A maximum height of 0 leaves the height unlimited, so the auto-sized label wraps at the
        // width limit.
        _subtitle.MaximumSize = new Size(avail, 0);
    }

    private void WrapBannerText()
    {
        // Leaves about 280 px for the banner's button column, with at least 160 px for the text.
        int avail = Math.Max(160, ClientSize.Width - 280);
        _bannerText.MaximumSize = new Size(avail, 0);
    }

    private void WrapScanHint()
    {
        // Leaves only a 48 px margin, because the scan hint has no buttons beside it.
        int avail = Math.Max(160, ClientSize.Width - 48);
        _scanHintText.MaximumSize = new Size(avail, 0);
    }

    private static void ShowAbout()
    {
        // A static dialog showing the version, a description and the uninstall path.
        MessageBox.Show(
            "Cookie Cleaner " + ProductVersion + "\nGalnozo\n\n" +
            "Clears specific cookies in Chrome, Firefox, and Edge on this PC.\n" +
            "Cookie values are never decrypted, displayed, or uploaded.\n\n" +
            "Uninstall: Windows Settings → Apps → Cookie Cleaner → Uninstall\n" +
            "(Start menu shortcut: Cookie Cleaner.)\n\n" +
            "GitHub: github.com/GalnozoOrg/CookieCleaner",
            "About Cookie Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void ShowUninstallHelp()
    {
        // Informational only. It shows the removal steps and does not start any uninstall.
        MessageBox.Show(
            "To remove Cookie Cleaner from this PC:\n\n" +
            "1. Open Windows Settings → Apps → Installed apps\n" +
            "   (or Settings → Apps → Cookie Cleaner).\n" +
            "2. Select Cookie Cleaner → Uninstall.\n\n" +
            "The same entry appears in Programs and Features (appwiz.cpl)\n" +
            "as Cookie Cleaner, publisher Galnozo.\n\n" +
            "Start menu: Cookie Cleaner.",
            "Uninstall Cookie Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static Panel CaptionBar(Label caption)
    {
        // The bar is at least 28 px tall and the caption at least 24 px. The bar auto-sizes around
        // the caption and its 4 px top and bottom padding.
        const int h = 28;
        var bar = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            MinimumSize = new Size(0, h),
            BackColor = Theme.GridHeader,
            Padding = new Padding(0, 4, 0, 4)
        };
        caption.Dock = DockStyle.Top;
        caption.MinimumSize = new Size(0, h - 4);
        bar.Controls.Add(caption);
        return bar;
    }

    private static CheckBox Chip(string text)
    {
        // A check box drawn as a flat toggle button. The spaces around the text widen it in
        // addition to its padding.
        return new CheckBox
        {
            Text = "  " + text + "  ",
            Appearance = Appearance.Button,
            FlatStyle = FlatStyle.Flat,
            AutoSize = true,
            Font = Theme.UiSemibold(9.5f),
            ForeColor = Theme.AccentDark,
            BackColor = Theme.ChipOn,
            Margin = new Padding(0, 0, 8, 4),
            MinimumSize = new Size(0, 32),
            Padding = new Padding(8, 4, 8, 4),
            FlatAppearance =
            {
                BorderColor = Theme.Border,
                CheckedBackColor = Theme.ChipOn,
                MouseOverBackColor = Color.FromArgb(234, 212, 184)
            }
        };
    }

    /// <summary>
    /// The filled accent style, used here only for the Scan cookies button.
    /// </summary>
    private static Button AccentButton(string text)
    {
        return new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            AutoSize = true,
            MinimumSize = new Size(0, 32),
            Font = Theme.UiSemibold(9.5f),
            ForeColor = Color.White,
            BackColor = Theme.Accent,
            Padding = new Padding(12, 4, 12, 4),
            Cursor = Cursors.Hand,
            FlatAppearance = { BorderColor = Theme.AccentDark }
        };
    }

    /// <summary>
    /// Danger-coloured style for the two delete buttons, which both lead to a confirmation dialog.
    /// </summary>
    private static Button DangerButton(string text)
    {
        return new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            AutoSize = true,
            MinimumSize = new Size(0, 36),
            Font = Theme.UiSemibold(9.5f),
            ForeColor = Color.White,
            BackColor = Theme.Danger,
            Padding = new Padding(12, 4, 12, 4),
            Cursor = Cursors.Hand,
            FlatAppearance = { BorderColor = Theme.Danger }
        };
    }

    /// <summary>
    /// Bordered light style. RefreshBanner also uses it for each Close button it creates.
    /// </summary>
    private static Button OutlineButton(string text)
    {
        return new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            AutoSize = true,
            MinimumSize = new Size(0, 36),
            Font = Theme.UiSemibold(9.5f),
            ForeColor = Theme.AccentDark,
            BackColor = Theme.Surface,
            Padding = new Padding(12, 4, 12, 4),
            Cursor = Cursors.Hand,
            FlatAppearance = { BorderColor = Theme.Border }
        };
    }

    private static Control Spacer(int w)
    {
        // A transparent panel 1 px high that only adds horizontal space between the items of a
        // flow row.
        return new Panel { Width = w, Height = 1, BackColor = Color.Transparent };
    }

    /// <summary>
    /// Chooses which target set CleanAsync builds and which hint it shows when that set is empty.
    /// </summary>
    private enum CleanMode
    {
        SelectedCookies,
        CheckedSites,
        Expired
    }
}
