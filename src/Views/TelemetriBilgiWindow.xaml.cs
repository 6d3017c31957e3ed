/*
 * Dialog that records the user's telemetry choice in TelemetriAcik: true from BtnAnladim, false
 * from BtnKapat, and null if the window is closed any other way. Both buttons set DialogResult to
 * true, so callers must read TelemetriAcik rather than the dialog result. The link opens a web
 * page and logs failures only at debug level.
 */
using System;
using System.Diagnostics;
using System.Windows;
using SolleTec.Services;

namespace SolleTec.Views;

public partial class TelemetriBilgiWindow : Window
{
    public bool? TelemetriAcik { get; private set; }

    public TelemetriBilgiWindow()
    {
        InitializeComponent();
    }

    private void BtnAnladim_Click(object sender, RoutedEventArgs e)
    {
        TelemetriAcik = true;
        DialogResult = true;
    }

    private void BtnKapat_Click(object sender, RoutedEventArgs e)
    {
        TelemetriAcik = false;
        DialogResult = true;
    }

    private void LnkTamMetin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://vendor.example/kvkk") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LoggingService.LogDebug($"KVKK metni acilamadi: {ex.Message}", "TelemetriBilgi");
        }
    }
}
