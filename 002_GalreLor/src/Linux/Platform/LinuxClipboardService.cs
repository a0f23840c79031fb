using System.Diagnostics;

namespace GalreLor.Linux.Platform;

/// <summary>
/// The desktop clipboard of this session (the X11 CLIPBOARD selection), read and written with xclip
/// for a remote copy or paste and for copying the chat. Avalonia's own X11 clipboard is not used
/// here: its request for a selection that another program owns is not flushed to the X server, so
/// it is often still unanswered when its five-second wait runs out, and it returns no text; text it
/// was given to serve was not seen by other programs.
/// </summary>
internal sealed class LinuxClipboardService
{
    private readonly string? _xclip = ExecutableLocator.Find("xclip");

    /// <summary>The clipboard's text; null when it holds none.</summary>
    public async Task<string?> GetTextAsync()
    {
        using var process = Start("-o");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode == 0)
            return await output;
        // xclip says "target ... not available" when the clipboard is empty or holds no text.
        if (error.Contains("not available", StringComparison.Ordinal))
            return null;
        throw new IOException($"xclip exited with code {process.ExitCode}: {error.Trim()}");
    }

    /// <summary>
    /// Puts the text on the clipboard. xclip goes on in the background and serves it until another
    /// program takes the clipboard; only its first process is waited for.
    /// </summary>
    public async Task SetTextAsync(string text)
    {
        using var process = Start("-i");
        await process.StandardInput.WriteAsync(text);
        process.StandardInput.Close();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new IOException($"xclip exited with code {process.ExitCode}: {(await process.StandardError.ReadToEndAsync()).Trim()}");
    }

    private Process Start(string direction)
    {
        var startInfo = new ProcessStartInfo(_xclip ?? throw new InvalidOperationException("Copy and paste need xclip (Debian package xclip)."))
        {
            UseShellExecute = false,
            RedirectStandardInput = direction == "-i",
            RedirectStandardOutput = direction == "-o",
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var argument in new[] { direction, "-selection", "clipboard" })
            startInfo.ArgumentList.Add(argument);
        return Process.Start(startInfo) ?? throw new InvalidOperationException("xclip could not be started.");
    }
}
