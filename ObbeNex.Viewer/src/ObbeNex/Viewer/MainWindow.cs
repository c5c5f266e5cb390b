/*
 * Hosts the user's library list and the reader for protected books. On load it fetches the user's
 * books. Picking one runs OpenBookByIdAsync, which asks the API for access using the device
 * fingerprint, downloads and checks the file, unwraps the content key with the device key and
 * opens a BookSessionV2. ShowPage then decrypts one page at a time, stamps a watermark with the
 * user, device, page and a per-grant token, hands it to PageSurface and wipes the PNG buffers. A
 * CaptureGuard is enabled once the window handle exists and is rechecked on activation and before
 * every page, while ApplyZoom sizes the page from the scroller and the Zoom slider.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ObbeNex.Core;
using ObbeNex.Viewer.Api;
using ObbeNex.Viewer.Api.Models;
using ObbeNex.Viewer.Security;
using ObbeNex.Viewer.Storage;
using ObbeNex.Windows;

namespace ObbeNex.Viewer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created lazily by the first device registration or book open, then reused for the window's
    /// lifetime and disposed in OnClosed.
    /// </summary>
    private DeviceIdentity? _device;
    private readonly ViewerApiClient _api;
    private readonly LoginData _loginData;

    private long? _registeredDeviceId;
    private string? _registeredDeviceFingerprint;
    private readonly ProtectedBookDownloader _bookDownloader = new();
    /// <summary>
    /// Kept so each page's watermark payload carries the book that is currently open.
    /// </summary>
    private long _currentOpenedBookId;
    private readonly PageWatermarkRenderer _watermarkRenderer = new();
    /// <summary>
    /// Recomputed for every book opened. It stays empty until the first book opens successfully.
    /// </summary>
    private string _currentWatermarkToken = string.Empty;
    /// <summary>
    /// At most one session is open at a time. Opening another book disposes the previous session
    /// first.
    /// </summary>
    private BookSessionV2? _bookSession;
    private int _currentPageIndex;
    private CaptureGuard? _captureGuard;
    /// <summary>
    /// Pixel size of the last watermarked page. ApplyZoom does nothing while either value is zero.
    /// </summary>
    private int _pageOriginalWidth;
    private int _pageOriginalHeight;
    private double _fitScale = 1.0;

    public MainWindow(
        ViewerApiClient api,
        LoginData loginData,
        string? initialPath = null)
    {
        InitializeComponent();

        _api = api ?? throw new ArgumentNullException(nameof(api));
        _loginData = loginData ?? throw new ArgumentNullException(nameof(loginData));

        Status.Text = "Welcome " + _loginData.UserName;

        if (!string.IsNullOrWhiteSpace(initialPath))
        {
            Status.Text = "Book path received. Support will be added after Viewer V2 completion.";
        }
    }

    /// <summary>
    /// LoadUserBooksAsync catches its own exceptions, so this async void handler cannot surface an
    /// unobserved fault.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadUserBooksAsync();
    }
    private async Task LoadUserBooksAsync()
    {
        try
        {
            Status.Text = "Loading your library...";

            var books = await _api.GetUserBooksAsync();

            // Assigned before the count check, so an empty result still replaces any earlier list.
            BooksList.ItemsSource = books;

            if (books.Count == 0)
            {
                Status.Text = "No books available.";
                Welcome.Text = "No books available for reading.";
                return;
            }

            Status.Text = $"Your library has been loaded. " +
                          $"Number of books: {books.Count}";

            Welcome.Text = "Choose a book from your library to start reading.";
        }
        catch (UnauthorizedAccessException ex)
        {
            // The exception message is shown as it stands, unlike the prefixed text used for other
            // failures.
            Status.Text = ex.Message;
        }
        catch (Exception ex)
        {
            Status.Text = "Unable to load your library: " + ex.Message;
        }
    }
    private async void BooksList_SelectionChanged(
    object sender,
    System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (BooksList.SelectedItem is not UserBookDto selectedBook)
            return;

        try
        {
            await OpenBookByIdAsync(selectedBook.BookId);
        }
        finally
        {
            // Clearing the selection raises SelectionChanged again. That second call finds no
            // UserBookDto and returns at once, so there is no loop, and the same book can be
            // picked again later.
            BooksList.SelectedItem = null;
        }
    }
    /// <summary>
    /// The window handle exists by this point, which is why the guard is created here rather than
    /// in the constructor. If enabling it fails, the window closes, and as the main window that
    /// ends the app.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        try
        {
            _captureGuard = new CaptureGuard(this);
            _captureGuard.Enable();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                ex.Message,
                "Unable to enable screen protection",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            Close();
        }
    }
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);

        try
        {
            // If the check throws, the page is cleared and the curtain covers the reader. The
            // session stays open, so a later ShowPage can display it again once Verify passes.
            _captureGuard?.Verify();
        }
        catch
        {
            PageSurface.Clear();
            Curtain.Visibility = Visibility.Visible;
            Status.Text = "Screen protection is not enabled.";
        }
    }

    private async void Device_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Status.Text = "Preparing device...";

            // ??= keeps one device identity and key pair across registrations and book opens.
            _device ??= new DeviceIdentity();

            var request = new RegisterDeviceRequest
            {
                PublicKeySpki = _device.PublicKeySpki,
                DeviceName = _device.DeviceName,
                Platform = _device.Platform
            };

            Status.Text = " registering device in Brarono platform...";

            var result =
                await _api.RegisterDeviceAsync(request);

            // The returned ID and fingerprint are stored on the window. Book opening sends the
            // fingerprint from _device instead.
            _registeredDeviceId = result.DeviceId;
            _registeredDeviceFingerprint = result.DeviceFingerprint;

            Status.Text = "Device registered successfully.";
        }
        catch (UnauthorizedAccessException ex)
        {
            Status.Text = ex.Message;
        }
        catch (CryptographicException)
        {
            Status.Text = "Unable to prepare device key.";
        }
        catch (Exception ex)
        {
            Status.Text = "Unable to register device: " + ex.Message;
        }
    }
    private void Publisher_Click(object sender, RoutedEventArgs e)
    {
        Status.Text = "Automatically verifying publisher identity.";
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if (BooksList.SelectedItem is not UserBookDto selectedBook)
        {
            Status.Text = "Choose a book from your library to start reading.";
            return;
        }

        await OpenBookByIdAsync(selectedBook.BookId);
    }

    /// <summary>
    /// Order matters here: the server grants access for this device, the download is checked
    /// against the expected size and SHA-256, the device key unwraps the content key, and only then
    /// is a session opened. Any failure ends in one of the catch blocks, which show a status
    /// message, so the UI thread never receives the exception.
    /// </summary>
    private async Task OpenBookByIdAsync(long bookId)
    {
        try
        {
            if (bookId <= 0)
                throw new InvalidOperationException("Invalid book ID.");

            Status.Text = "Checking device...";

            _device ??= new DeviceIdentity();

            var fingerprint = _device.Fingerprint;

            if (string.IsNullOrWhiteSpace(fingerprint))
                throw new InvalidOperationException("Unable to obtain device fingerprint.");

            Status.Text = "Checking book validity...";

            var request = new OpenBookRequest
            {
                BookId = bookId,
                DeviceFingerprint = fingerprint
            };

            var access = await _api.OpenBookAsync(request);

            Status.Text = "Book allowed for opening: " + access.BookName;

            Status.Text = "Downloading protected book...";

            var downloadedPath = await _bookDownloader.DownloadAsync(
                access.ContentUrl,
                access.SizeBytes,
                access.Sha256);

            Status.Text = "Book downloaded and verified: " + access.BookName;

            // The wrapped key is unwrapped with the key held by _device. The plain key exists only
            // inside the try below, which wipes it afterwards.
            var contentKey = _device.DecryptWrappedKey(access.DeviceWrappedKey);

            try
            {
                Status.Text = "Checking book and opening...";

                // The old session is disposed before the new one opens, so a failed open leaves no
                // book loaded rather than the previous one.
                _bookSession?.Dispose();
                _bookSession = null;
                PageSurface.Clear();

                _bookSession = BookSessionV2.Open(
                    downloadedPath,
                    contentKey,
                    access.ContentBookId,
                    access.PageCount,
                    access.KeyWrapAlgorithm,
                    access.ExpiresAtUtc,
                    DateTimeOffset.UtcNow);

                _currentOpenedBookId = bookId;

                // The token names this grant: the server can recompute it from the book, device
                // fingerprint and expiry it issued.
                var grant = new byte[16];
                // The grant is 16 bytes: bookId big-endian in bytes 0 to 7, then the expiry as
                // Unix seconds in bytes 8 to 15. For example, bookId 5 fills bytes 0 to 7 with 00
                // 00 00 00 00 00 00 05.
                BinaryPrimitives.WriteInt64BigEndian(grant, bookId);
                BinaryPrimitives.WriteInt64BigEndian(grant.AsSpan(8), access.ExpiresAtUtc.ToUnixTimeSeconds());
                // HMAC-SHA256 is keyed with the UTF-8 fingerprint. Its 32 bytes become 64 hex
                // characters, and the first 12 of them (6 bytes of the MAC) are kept.
                _currentWatermarkToken = Convert.ToHexString(
                    HMACSHA256.HashData(Encoding.UTF8.GetBytes(fingerprint), grant))[..12];

                _currentPageIndex = 0;

                Zoom.Value = 1.0;
                BookTitle.Text = _bookSession.Manifest.Title;

                Curtain.Visibility = Visibility.Collapsed;

                ShowPage(0);
            }
            finally
            {
                // Runs whether the session opens or throws, so the unwrapped key array is zeroed
                // on both paths.
                CryptographicOperations.ZeroMemory(contentKey);
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            Status.Text = ex.Message;
        }
        catch (CryptographicException)
        {
            // Raised by key unwrapping or session opening. The exception details are not shown.
            Status.Text = "Unable to access device key within TPM.";
        }
        catch (Exception ex)
        {
            Status.Text = "Unable to open book: " + ex.Message;
        }
    }
    /// <summary>
    /// Public because App's unhandled-exception handler calls it. It returns the UI to the no-book
    /// state and leaves the library list untouched.
    /// </summary>
    public void CloseBook()
    {
        _bookSession?.Dispose();
        _bookSession = null;

        _currentPageIndex = 0;

        PageSurface.Clear();

        BookTitle.Text = "No book open";
        PageNumber.Text = "1";
        PageCount.Text = "/ 0";

        Previous.IsEnabled = false;
        Next.IsEnabled = false;

        Zoom.Value = 1.0;

        Curtain.Visibility = Visibility.Visible;

        Welcome.Text = "Choose a book from your library to start reading.";
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseBook();
        Status.Text = "Book closed.";
    }

    private void Previous_Click(object sender, RoutedEventArgs e)
    {
        if (_bookSession is null)
            return;

        if (_currentPageIndex <= 0)
            return;

        ShowPage(_currentPageIndex - 1);
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_bookSession is null)
            return;

        // With PageCount 10, the last valid index is 9, so Next does nothing there.
        if (_currentPageIndex >= _bookSession.PageCount - 1)
            return;

        ShowPage(_currentPageIndex + 1);
    }

    private void Go_Click(object sender, RoutedEventArgs e)
    {
        GoToPage();
    }

    private void Page_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        GoToPage();
        // Marked handled so Enter is not processed further by other handlers.
        e.Handled = true;
    }

    /// <summary>
    /// PageNumber holds a 1-based number. Text that does not parse or falls outside 1 to PageCount
    /// is ignored and left as typed.
    /// </summary>
    private void GoToPage()
    {
        if (_bookSession is null)
            return;

        if (!int.TryParse(PageNumber.Text, out var page))
            return;

        if (page < 1 || page > _bookSession.PageCount)
            return;

        ShowPage(page - 1);
    }

    private void Zoom_Changed(
        object sender,
        System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (_bookSession is null)
            return;

        ApplyZoom();
    }

    private void Scroller_SizeChanged(
        object sender,
        SizeChangedEventArgs e)
    {
        // A resize with no open book has no page size to fit.
        if (_bookSession is null)
            return;

        ApplyZoom();
    }

    private void ShowPage(int pageIndex)
    {
        if (_bookSession is null)
            return;

        if (pageIndex < 0 || pageIndex >= _bookSession.PageCount)
            return;

        // Runs before any page is decrypted. If it throws, the exception reaches the caller and
        // nothing is displayed.
        _captureGuard?.Verify();

        var renderedPage = _bookSession.ReadPage(
            pageIndex,
            DateTimeOffset.UtcNow);

        RenderedPage? watermarkedPage = null;

        try
        {
            watermarkedPage = _watermarkRenderer.Apply(
                renderedPage,
                new WatermarkPayload
                {
                    UserName = _loginData.UserName,
                    PhoneNumber = _loginData.Phone,
                    DeviceName = Environment.MachineName,
                    BookId = _currentOpenedBookId,
                    PageNumber = pageIndex + 1,
                    Token = _currentWatermarkToken
                });

            PageSurface.LoadPage(watermarkedPage);

            _pageOriginalWidth = watermarkedPage.Width;
            _pageOriginalHeight = watermarkedPage.Height;

            ApplyZoom();
        }
        finally
        {
            // Both PNG buffers are zeroed after PageSurface has loaded the page, including when
            // watermarking or loading throws.
            CryptographicOperations.ZeroMemory(renderedPage.Png);

            if (watermarkedPage is not null)
                CryptographicOperations.ZeroMemory(watermarkedPage.Png);
        }

        // The index and controls are updated only after a successful render, so a failure keeps
        // the previous page number.
        _currentPageIndex = pageIndex;

        PageNumber.Text = (_currentPageIndex + 1).ToString();
        PageCount.Text = $"/ {_bookSession.PageCount}";

        Previous.IsEnabled = _currentPageIndex > 0;
        Next.IsEnabled = _currentPageIndex < _bookSession.PageCount - 1;

        Status.Text =
            $"Page {_currentPageIndex + 1} " +
            $"of {_bookSession.PageCount}";
    }

    /// <summary>
    /// Each disposal has its own try, so a failure in one does not skip the others before
    /// base.OnClosed runs.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        try
        {
            _bookSession?.Dispose();
            _bookSession = null;
        }
        catch
        {
        }

        try
        {
            _bookDownloader.Dispose();
        }
        catch
        {
        }

        _device?.Dispose();
        _device = null;

        try
        {
            PageSurface.Dispose();
        }
        catch
        {
        }

        base.OnClosed(e);
    }
    private void ApplyZoom()
    {
        // Zero until the first page is shown, for example when the Zoom control's value changes
        // during window setup.
        if (_pageOriginalWidth <= 0 || _pageOriginalHeight <= 0)
            return;

        double viewportWidth = Scroller.ViewportWidth;
        double viewportHeight = Scroller.ViewportHeight;

        // Before layout has measured the scroller, the viewport size can be 0 or NaN, so the
        // control's actual size is used instead.
        if (viewportWidth <= 0 || double.IsNaN(viewportWidth))
            viewportWidth = Scroller.ActualWidth;

        if (viewportHeight <= 0 || double.IsNaN(viewportHeight))
            viewportHeight = Scroller.ActualHeight;

        if (viewportWidth <= 0 || viewportHeight <= 0)
            return;

        const double margin = 52;

        // The 100-pixel floor keeps tiny viewports usable. For example, a width of 120 gives 68,
        // which is raised to 100.
        double availableWidth = Math.Max(100, viewportWidth - margin);
        double availableHeight = Math.Max(100, viewportHeight - margin);

        double widthScale = availableWidth / _pageOriginalWidth;
        double heightScale = availableHeight / _pageOriginalHeight;

        // The smaller ratio fits the whole page in view. For example, a 1600×1200 page in an
        // 852×652 viewport has 800×600 available, giving scales of 0.5 and 0.5, so the fit scale
        // is 0.5.
        _fitScale = Math.Min(widthScale, heightScale);
        // Capping the fit at 1.0 means pages smaller than the viewport are never enlarged by
        // fitting. Only the Zoom slider can enlarge them.
        _fitScale = Math.Min(_fitScale, 1.0);

        if (_fitScale <= 0 || double.IsNaN(_fitScale) || double.IsInfinity(_fitScale))
            _fitScale = 1.0;

        // The slider multiplies the fit scale. With a fit of 0.5 and Zoom at 2, the page is drawn
        // at 1.0, which is 1600×1200 in the example above.
        double finalScale = _fitScale * Zoom.Value;

        PageSurface.Width = _pageOriginalWidth * finalScale;
        PageSurface.Height = _pageOriginalHeight * finalScale;
    }
}
