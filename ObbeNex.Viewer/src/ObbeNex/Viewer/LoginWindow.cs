/*
 * A login dialog that checks both fields are filled, locks its inputs and sends the username,
 * password, machine name, platform and a local IPv4 address to the API client. On success it keeps
 * the returned LoginData and closes with a true dialog result. On failure it shows the exception
 * message and stays open for another try. The button and Enter in the password box share one path.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ObbeNex.Viewer.Api;
using ObbeNex.Viewer.Api.Models;

namespace ObbeNex.Viewer;

public partial class LoginWindow : Window
{
    private readonly ViewerApiClient _api;

    /// <summary>
    /// Null until a login succeeds, and reset to null when one fails.
    /// </summary>
    public LoginData? LoginData { get; private set; }

    public LoginWindow(ViewerApiClient api)
    {
        InitializeComponent();
        CopyrightText.Text = $"© {DateTime.Now.Year} Builders. All rights reserved.";
        _api = api ?? throw new ArgumentNullException(nameof(api));

        Loaded += (_, _) =>
        {
            // Focus is set once the window has loaded, so typing can start in the username box.
            UserNameBox.Focus();
        };
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        await LoginAsync();
    }

    private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        // Marked handled so the Enter key is not processed further by other handlers.
        e.Handled = true;
        await LoginAsync();
    }

    private async Task LoginAsync()
    {
        // Only the username is trimmed; the password is sent exactly as typed, spaces included.
        var userName = UserNameBox.Text.Trim();
        var password = PasswordBox.Password;

        if (string.IsNullOrWhiteSpace(userName))
        {
            StatusText.Text = "Enter your username.";
            UserNameBox.Focus();
            return;
        }

        // A password of only spaces is refused here, even though spaces are otherwise kept.
        if (string.IsNullOrWhiteSpace(password))
        {
            StatusText.Text = "Enter your password.";
            PasswordBox.Focus();
            return;
        }

        // Inputs stay disabled until the request finishes, so a repeated click or Enter cannot
        // start a second login; finally re-enables them on every outcome.
        LoginButton.IsEnabled = false;
        UserNameBox.IsEnabled = false;
        PasswordBox.IsEnabled = false;
        StatusText.Text = "Logging in...";

        try
        {
            var request = new LoginRequest
            {
                UserName = userName,
                Password = password,
                Device = Environment.MachineName,
                Platform = "windows",
                IpAddress = GetLocalIpAddress()
            };

            LoginData = await _api.LoginAsync(request);
            StatusText.Text = "";

            // Setting DialogResult closes this dialog and makes ShowDialog return true; App then
            // reads LoginData.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            LoginData = null;
            // The exception text from the API client is shown to the user unchanged.
            StatusText.Text = ex.Message;
        }
        finally
        {
            LoginButton.IsEnabled = true;
            UserNameBox.IsEnabled = true;
            PasswordBox.IsEnabled = true;
        }
    }
    /// <summary>
    /// Takes the first IPv4 address in the host's DNS entry that is not loopback. If there is none,
    /// or the lookup throws, it falls back to 127.0.0.1.
    /// </summary>
    private static string GetLocalIpAddress()
    {
        try
        {
            return Dns.GetHostEntry(Dns.GetHostName())
                .AddressList
                .FirstOrDefault(x =>
                    x.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(x))
                ?.ToString()
                ?? "127.0.0.1";
        }
        catch
        {
            return "127.0.0.1";
        }
    }
}
