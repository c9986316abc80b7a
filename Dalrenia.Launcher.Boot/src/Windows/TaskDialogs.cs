/*
 * Wraps the native TaskDialogIndirect API in three dialogs: a plain message, a yes/no
 * confirmation, and a progress dialog that runs asynchronous setup work. The progress dialog keeps
 * its state in static fields. RunProgress resets those fields, Callback starts the work when the
 * dialog is created, and a background Relay stores the latest progress. Each timer tick copies
 * that progress into the bar and the content text, and closes the dialog once the work is done.
 * Finish then turns the completed task into a SetupResult, mapping cancellation and I/O or HTTP
 * failures to error codes. Because this state is static, only one progress dialog can run at a
 * time.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Dalrenia.Launcher.Core.Setup;
using Dalrenia.Launcher.Core.Updates;

namespace Dalrenia.Launcher.Boot.Windows;

/// <summary>
/// Die nativen Windows-Aufgabendialoge.
/// </summary>
[SupportedOSPlatform("windows")]
internal static unsafe partial class TaskDialogs
{
    /// <summary>
    /// These are the built-in error and information icon resource IDs. Because no HICON flag is set
    /// for Message, the dialog treats them as resource identifiers.
    /// </summary>
    private static readonly nint TdErrorIcon = 0xFFFE;
    private static readonly nint TdInformationIcon = 0xFFFD;
    private static readonly nint IdiApplication = 32512;

    private const uint TdfAllowDialogCancellation = 0x0008;
    private const uint TdfSizeToContent = 0x0100_0000;
    private const uint TdcbfOkButton = 0x0001;
    private const uint TdcbfYesButton = 0x0002;
    private const uint TdcbfNoButton = 0x0004;
    private const uint TdcbfCancelButton = 0x0008;
    private const uint TdfUseHiconMain = 0x0002;
    private const uint TdfShowProgressBar = 0x0200;
    private const uint TdfCallbackTimer = 0x0800;
    private const int IdYes = 6;

    private const uint TdnCreated = 0;
    private const uint TdnButtonClicked = 2;
    private const uint TdnTimer = 4;

    private const uint TdmClickButton = 1126;
    private const uint TdmSetMarqueeProgressBar = 1127;
    private const uint TdmSetProgressBarRange = 1129;
    private const uint TdmSetProgressBarPos = 1130;
    private const uint TdmSetProgressBarMarquee = 1131;
    private const uint TdmSetElementText = 1132;
    private const uint TdmEnableButton = 1135;
    private const int TdeContent = 0;
    /// <summary>
    /// Returning S_FALSE from a button notification keeps the dialog open instead of closing it.
    /// </summary>
    private const int SFalse = 1;

    /// <summary>Die Schaltfläche für einen gedrückten Abbruch.</summary>
    private const int Cancel = 2;

    private static Task<SetupResult>? _work;
    private static CancellationTokenSource? _cancel;
    private static Func<IProgress<UpdateProgress>, CancellationToken, Task<SetupResult>>? _start;
    private static UpdateProgress? _progress;
    private static nint _contentText;
    private static bool _closing;

    [LibraryImport("user32.dll")]
    private static partial nint SendMessageW(nint window, uint message, nint wParam, nint lParam);

    [LibraryImport("user32.dll")]
    private static partial nint LoadIconW(nint instance, nint name);

    [LibraryImport("kernel32.dll")]
    private static partial nint GetModuleHandleW(nint name);

    /// <summary>Nur in den Common Controls 6; das Anwendungsmanifest fordert sie an.</summary>
    [LibraryImport("comctl32.dll")]
    private static unsafe partial int TaskDialogIndirect(
        TaskDialogConfig* config, int* button, int* radioButton, int* verificationChecked);

    /// <summary>
    /// Zeigt den Fortschritt der Arbeit, die <paramref name="start"/> beginnt, mit Abbrechen-Knopf
    /// und schließt sich, sobald sie fertig ist.
    /// </summary>
    public static unsafe SetupResult RunProgress(string title, string instruction,
        Func<IProgress<UpdateProgress>, CancellationToken, Task<SetupResult>> start)
    {
        // All static state is reset before showing the dialog, so nothing left over from an
        // earlier run leaks into this one.
        _start = start;
        _cancel = new CancellationTokenSource();
        _work = null;
        _progress = null;
        _closing = false;
        try
        {
            // The content area exists only when the dialog starts with a text; the icon is the program's own.
            Show(title, instruction, "Wird vorbereitet …", TdcbfCancelButton, LoadIconW(GetModuleHandleW(0), IdiApplication),
                TdfShowProgressBar | TdfCallbackTimer | TdfUseHiconMain, &Callback);
            return Finish();
        }
        finally
        {
            // The last content string is still held by the dialog until it closes, so it is freed
            // only here, after Show returns.
            if (_contentText != 0) Marshal.FreeHGlobal(_contentText);
            _contentText = 0;
            _lastContent = string.Empty;
            _cancel.Dispose();
            _cancel = null;
        }
    }

    /// <summary>Ein reiner Hinweis-Dialog und danach weiter.</summary>
    public static void Message(string title, string instruction, string content, bool error) =>
        Show(title, instruction, content, TdcbfOkButton, error ? TdErrorIcon : TdInformationIcon);

    /// <summary>Ja/Nein – für destruktive Aktionen.</summary>
    public static bool Confirm(string title, string instruction, string content) =>
        Show(title, instruction, content, TdcbfYesButton | TdcbfNoButton,
            nint.Zero) == IdYes;

    private static unsafe int Show(
        string title, string instruction, string content, uint buttons, nint icon,
        uint flags = 0, delegate* unmanaged<nint, uint, nint, nint, nint, int> callback = null)
    {
        var config = new TaskDialogConfig
        {
            Size = (uint)sizeof(TaskDialogConfig),
            Instance = GetModuleHandleW(0),
            Flags = TdfSizeToContent | TdfAllowDialogCancellation | flags,
            CommonButtons = buttons,
            WindowTitle = Marshal.StringToHGlobalUni(title),
            MainIcon = icon,
            MainInstruction = Marshal.StringToHGlobalUni(instruction),
            Content = content.Length > 0 ? Marshal.StringToHGlobalUni(content) : nint.Zero,
            Callback = callback,
            Width = 300
        };
        try
        {
            int pressed;
            // The result is the ID of the pressed button, or 0 if TaskDialogIndirect returned a
            // failing HRESULT.
            return TaskDialogIndirect(&config, &pressed, null, null) == 0 ? pressed : 0;
        }
        finally
        {
            Marshal.FreeHGlobal(config.WindowTitle);
            Marshal.FreeHGlobal(config.MainInstruction);
            if (config.Content != 0) Marshal.FreeHGlobal(config.Content);
        }
    }

    private static SetupResult Finish()
    {
        // A null _work means the dialog closed before the created notification started the work,
        // which is treated as a cancellation.
        if (_work is null) return new SetupResult(false, "cancelled", null, false);
        // Exception types other than these three groups propagate to the caller, which in
        // Setup.Run means the crash report.
        try { return _work.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { return new SetupResult(false, "cancelled", null, false); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or HttpRequestException)
        {
            return new SetupResult(false, "download_failed", null, false);
        }
    }

    [UnmanagedCallersOnly]
    private static int Callback(nint window, uint message, nint wParam, nint lParam, nint data)
    {
        try
        {
            switch (message)
            {
                case TdnCreated:
                    // Der Balken zählt von 0 bis 1000.
                    SendMessageW(window, TdmSetProgressBarRange, 0, 1000 << 16);
                    var token = _cancel!.Token;
                    // The work runs on the thread pool so that the dialog's message loop stays
                    // free. Its own cancellation comes through the captured token, not through
                    // Task.Run.
                    _work = Task.Run(() => _start!(new Relay(), token), CancellationToken.None);
                    break;
                case TdnTimer:
                    var current = _work;
                    // When the work is finished, the timer presses Cancel programmatically.
                    // _closing is set first so that the button handler lets that click close the
                    // dialog instead of treating it as a user cancellation.
                    if (current is { IsCompleted: true } && !_closing)
                    {
                        _closing = true;
                        SendMessageW(window, TdmClickButton, Cancel, 0);
                        break;
                    }
                    if (_progress is { } progress)
                    {
                        SendMessageW(window, TdmSetProgressBarPos,
                            (nint)Math.Clamp(progress.Fraction * 1000, 0, 1000), 0);
                        SetContent(window, Describe(progress));
                    }
                    break;
                case TdnButtonClicked:
                    // A user cancel only signals the token and switches the bar to a marquee.
                    // Returning S_FALSE keeps the dialog open until the work actually stops, after
                    // which the timer closes it.
                    if (wParam == Cancel && !_closing)
                    {
                        _cancel?.Cancel();
                        SendMessageW(window, TdmEnableButton, Cancel, nint.Zero);
                        SendMessageW(window, TdmSetMarqueeProgressBar, 1, nint.Zero);
                        SendMessageW(window, TdmSetProgressBarMarquee, 2, nint.Zero);
                        SetContent(window, "Wird abgebrochen …");
                        return SFalse;
                    }
                    break;
            }
        }
        catch (Exception) { /* ein Anzeigefehler darf die Arbeit nicht mitreißen */ }
        return 0;
    }

    private static void SetContent(nint window, string text)
    {
        // Skipping unchanged text avoids allocating and sending a new string on every timer tick.
        if (text == _lastContent) return;
        _lastContent = text;
        var previous = _contentText;
        _contentText = Marshal.StringToHGlobalUni(text);
        SendMessageW(window, TdmSetElementText, TdeContent, _contentText);
        // The old buffer is freed only after the dialog has been given the new pointer, so the
        // dialog never reads freed memory.
        if (previous != 0) Marshal.FreeHGlobal(previous);
    }

    private static string _lastContent = string.Empty;

    /// <summary>Eine Zeile, die lesbar macht, was passiert – in Worten, mit Zahlen, wo Zahlen helfen.</summary>
    private static string Describe(UpdateProgress progress)
    {
        // Without a known total, only the phase name is shown, followed by an ellipsis.
        if (progress.Total <= 0) return $"{progress.Phase} …";
        var text = progress.Phase + " – " +
            $"{ReleasePaths.FormatBytes(progress.Done, "de")} von {ReleasePaths.FormatBytes(progress.Total, "de")}";
        if (progress.BytesPerSecond > 0)
            text += $" ({ReleasePaths.FormatBytes((long)progress.BytesPerSecond, "de")}/s)";
        return text;
    }

    /// <summary>TASKDIALOGCONFIG aus commctrl.h, dort mit Packung 1.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private unsafe struct TaskDialogConfig
    {
        public uint Size;
        public nint Parent;
        public nint Instance;
        public uint Flags;
        public uint CommonButtons;
        public nint WindowTitle;
        public nint MainIcon;
        public nint MainInstruction;
        public nint Content;
        public uint ButtonCount;
        public nint Buttons;
        public int DefaultButton;
        public uint RadioButtonCount;
        public nint RadioButtons;
        public int DefaultRadioButton;
        public nint VerificationText;
        public nint ExpandedInformation;
        public nint ExpandedControlText;
        public nint CollapsedControlText;
        public nint FooterIcon;
        public nint Footer;
        public delegate* unmanaged<nint, uint, nint, nint, nint, int> Callback;
        public nint CallbackData;
        public uint Width;
    }

    /// <summary>Der Fortschritt landet aus dem Hintergrundlauf im Dialog – der nächste Zeitgeber-Schlag zeigt ihn.</summary>
    private sealed class Relay : IProgress<UpdateProgress>
    {
        /// <summary>
        /// A single reference write is atomic, so the timer on the dialog thread always reads
        /// either the old value or the new one. Intermediate reports between two ticks are simply
        /// overwritten.
        /// </summary>
        public void Report(UpdateProgress value) => _progress = value;
    }
}
