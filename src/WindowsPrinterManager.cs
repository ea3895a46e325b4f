/*
 * Lists, adds and removes Windows printers by generating PowerShell scripts and running each one
 * in a hidden powershell.exe process. Install checks the secure IPP URI and the shared name, then
 * runs a script that adds the printer and deletes it again if Windows chose a driver other than
 * the IPP Class Driver. Remove deletes a named printer only if it is present. RunPowerShell wraps
 * every script so that success prints a marker, and failure prints an error marker and exits with
 * 5 for access problems or 1 otherwise. On an access failure it reruns the bare script through a
 * runas prompt, and that elevated process reports back only through a result file that
 * CreateElevationResultFile prepares and RunElevated deletes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace SeldeLin.Client;

/// <summary>
/// Holds no state besides the static regex, and each public call starts its own PowerShell process.
/// </summary>
internal sealed class WindowsPrinterManager
{
    /// <summary>
    /// Requires exactly /ipp/ followed by 64 lowercase hex characters, and \z anchors at the true
    /// end, so a trailing newline cannot pass as it could with $.
    /// </summary>
    private static readonly Regex IppPathPattern = new("^/ipp/[a-f0-9]{64}\\z", RegexOptions.Compiled);

    public IReadOnlySet<string> InstalledPrinters()
    {
        // The wrapper's success marker arrives on standard output among the names, so it is
        // filtered out below. If the call had to be rerun elevated, RunPowerShell returns an empty
        // string and the set is empty.
        var output = RunPowerShell("$names = Get-Printer -ErrorAction Stop | Select-Object -ExpandProperty Name; $names");
        // Names are compared case-insensitively, so two names that differ only in case become one
        // entry.
        return output
            .Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
            .Select(name => name.Trim())
            .Where(name => name.Length > 0 && name != "__SELDELIN_OK__")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public string Install(string ippUri, string printerName)
    {
        if (!Uri.TryCreate(ippUri, UriKind.Absolute, out var parsed) ||
            parsed.Scheme != "ipps" || string.IsNullOrWhiteSpace(parsed.Host) ||
            parsed.Port != 443 || !string.IsNullOrEmpty(parsed.UserInfo) ||
            !IppPathPattern.IsMatch(parsed.AbsolutePath) || !string.IsNullOrEmpty(parsed.Query) ||
            !string.IsNullOrEmpty(parsed.Fragment))
            throw new PrinterIntegrationUnavailable("SeldeLin Cloud returned an invalid secure IPP URI.");
        // The limit of 180 plus the 9-character +SeldeLin suffix gives 189, which stays within
        // the 220 that Remove accepts.
        ValidatePrinterName(printerName, 180, "The shared printer name is not valid for Windows.");
        var windowsName = printerName + "+SeldeLin";
        RunPowerShell(BuildInstallScript(ippUri, windowsName));
        return windowsName;
    }

    /// <summary>
    /// Both values go through Quote, so they reach the script as single-quoted literals that
    /// PowerShell does not expand. The script refuses to reuse an existing printer name. If the new
    /// printer's driver name does not match 'IPP Class Driver', the script tries to delete that
    /// printer before throwing.
    /// </summary>
    internal static string BuildInstallScript(string ippUri, string windowsName)
    {
        return $"$ippUrl = {Quote(ippUri)}\r\n" +
               $"$printerName = {Quote(windowsName)}\r\n" +
               "$existing = Get-Printer -Name $printerName -ErrorAction SilentlyContinue\r\n" +
               "if ($existing) { throw 'A Windows printer with this name already exists.' }\r\n" +
               "Add-Printer -Name $printerName -IppURL $ippUrl -ErrorAction Stop\r\n" +
               "$created = Get-Printer -Name $printerName -ErrorAction Stop\r\n" +
               "if ($created.DriverName -notmatch 'IPP Class Driver') {\r\n" +
               "  Remove-Printer -Name $printerName -ErrorAction SilentlyContinue\r\n" +
               "  throw 'Windows did not select the Microsoft IPP Class Driver.'\r\n" +
               "}";
    }

    /// <summary>
    /// Removing a printer that is not present succeeds without error. After a removal, the script
    /// checks again and throws if the printer is still listed.
    /// </summary>
    public void Remove(string windowsName)
    {
        ValidatePrinterName(windowsName, 220, "The Windows printer name is not valid.");
        RunPowerShell(
            "$printerName = " + Quote(windowsName) + "\r\n" +
            "$existing = Get-Printer -Name $printerName -ErrorAction SilentlyContinue\r\n" +
            "if ($existing) {\r\n" +
            "  Remove-Printer -Name $printerName -ErrorAction Stop\r\n" +
            "  if (Get-Printer -Name $printerName -ErrorAction SilentlyContinue) {\r\n" +
            "    throw 'Windows did not remove the printer.'\r\n" +
            "  }\r\n" +
            "}");
    }

    private static string RunPowerShell(string script)
    {
        // $ErrorActionPreference Stop turns non-terminating errors into exceptions that the catch
        // block sees. The error text goes to standard output behind a prefix so that
        // ReadablePowerShellError can find it. HResult -2147024891 is 0x80070005 read as a signed
        // 32-bit value.
        var wrapped =
            "$ErrorActionPreference = 'Stop'\r\n" +
            "$ErrorView = 'NormalView'\r\n" +
            "try {" + Environment.NewLine +
            script + "\r\n" +
            "  Write-Output '__SELDELIN_OK__'\r\n" +
            "} catch {\r\n" +
            "  $message = $_.Exception.Message\r\n" +
            "  [Console]::Out.WriteLine('__SELDELIN_ERROR__' + $message)\r\n" +
            "  if ($_.Exception.HResult -eq -2147024891 -or $message -match '(?i)access.*denied|unauthorized') { exit 5 }\r\n" +
            "  exit 1\r\n" +
            "}";
        // -EncodedCommand carries the script as Base64, so it needs no command-line quoting.
        var arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -OutputFormat Text -EncodedCommand " +
                        EncodeCommand(wrapped);
        var startInfo = new ProcessStartInfo("powershell.exe", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        try
        {
            using var process = Process.Start(startInfo) ??
                                throw new InvalidOperationException("Could not start PowerShell.");
            // Both streams are read before waiting, so a child that fills one pipe buffer cannot
            // stall while this process waits for it to exit.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            // Waits at most 60 seconds, then kills the whole process tree.
            if (!process.WaitForExit(60_000))
            {
                process.Kill(true);
                throw new InvalidOperationException("The Windows printer operation timed out.");
            }

            var output = outputTask.GetAwaiter().GetResult();
            var error = errorTask.GetAwaiter().GetResult();
            if (process.ExitCode == 0) return output;

            // The markers are written to standard output, so standard output and standard error
            // are searched together.
            var details = ReadablePowerShellError(output + Environment.NewLine + error);
            // Exit code 5 comes from the wrapper's own access check, and IsAccessDenied also
            // catches denials that appear only in text. The unwrapped script is rerun, and because
            // the elevated process's output is not captured, the caller gets an empty string.
            if (process.ExitCode == 5 || IsAccessDenied(details))
            {
                RunElevated(script);
                return "";
            }

            throw new InvalidOperationException(details);
        }
        catch (Win32Exception ex)
        {
            // Win32Exception arises when powershell.exe itself cannot be launched.
            throw new InvalidOperationException("Could not run the Windows printer operation: " + ex.Message, ex);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Could not start PowerShell", StringComparison.Ordinal))
        {
            // The filter rewraps only the failed-start case. Timeouts and script errors are also
            // InvalidOperationException, and they pass through unchanged.
            throw new InvalidOperationException("Could not run the Windows printer operation: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The runas verb needs UseShellExecute, which cannot redirect standard streams, so the outcome
    /// travels through a file instead of standard output.
    /// </summary>
    private static void RunElevated(string script)
    {
        var resultPath = CreateElevationResultFile();

        var elevated = BuildElevatedScript(script, resultPath);
        var startInfo = new ProcessStartInfo(
            "powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + EncodeCommand(elevated))
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };

        try
        {
            using var process = Process.Start(startInfo) ??
                                throw new InvalidOperationException("Administrator permission was not granted; the printer was not changed.");
            // Waits up to 90 seconds, then kills the process tree.
            if (!process.WaitForExit(90_000))
            {
                process.Kill(true);
                throw new InvalidOperationException("The elevated printer operation did not finish in time.");
            }

            if (!File.Exists(resultPath))
            {
                // 1223 is ERROR_CANCELLED, the code Windows reports when the user declines the
                // consent prompt.
                throw new InvalidOperationException(
                    process.ExitCode == 1223
                        ? "Administrator permission was not granted; the printer was not changed."
                        : "The elevated printer operation failed without returning an error.");
            }

            // 'OK' is the success token that BuildElevatedScript writes. An empty file means the
            // elevated script wrote nothing, for example because it was killed or never ran.
            var result = File.ReadAllText(resultPath, Encoding.UTF8).Trim();
            if (result != "OK")
                throw new InvalidOperationException(result.Length == 0 ? "Elevated printer operation failed." : result);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Process.Start throws with native error 1223 when the user cancels the UAC prompt.
            throw new InvalidOperationException("Administrator permission was not granted; the printer was not changed.", ex);
        }
        catch (Win32Exception ex)
        {
            throw new InvalidOperationException("Could not run the elevated Windows printer operation: " + ex.Message, ex);
        }
        finally
        {
            // Deletion failures are ignored, so cleanup never replaces the operation's own result
            // or exception.
            try
            {
                File.Delete(resultPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Unlike the RunPowerShell wrapper, this writes failure details to the result file rather than
    /// to standard output. The details are the exception message, the full error record and the
    /// script stack trace, with blanks and duplicates dropped. 'OK' is written only after the whole
    /// script, so any thrown error skips that write.
    /// </summary>
    internal static string BuildElevatedScript(string script, string resultPath)
    {
        var quotedResultPath = Quote(resultPath);
        // In the interpolated line, }} produces the single brace that closes the if block.
        return
            "$ErrorActionPreference = 'Stop'\r\n" +
            "try {" + Environment.NewLine +
            script + "\r\n" +
            $"  [IO.File]::WriteAllText({quotedResultPath}, 'OK')\r\n" +
            "} catch {\r\n" +
            "  $failure = $_\r\n" +
            "  $details = @(\r\n" +
            "    $failure.Exception.Message\r\n" +
            "    $failure.ToString()\r\n" +
            "    $failure.ScriptStackTrace\r\n" +
            "  ) | Where-Object { -not [string]::IsNullOrWhiteSpace($_) } | Select-Object -Unique\r\n" +
            "  $message = $details -join [Environment]::NewLine\r\n" +
            "  if ([string]::IsNullOrWhiteSpace($message)) {\r\n" +
            "    $message = 'The elevated printer operation failed without PowerShell error details.'\r\n" +
            $"  }}\r\n  [IO.File]::WriteAllText({quotedResultPath}, $message, [Text.Encoding]::UTF8)\r\n" +
            "  exit 1\r\n" +
            "}";
    }

    /// <summary>
    /// A path under the Windows directory does not depend on a user profile, so an elevated process
    /// running under another account resolves the same file.
    /// </summary>
    internal static string CreateElevationResultFile()
    {
        var windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (string.IsNullOrWhiteSpace(windowsDirectory))
        {
            throw new InvalidOperationException("Could not locate the Windows directory for printer elevation.");
        }

        var resultPath = Path.Combine(windowsDirectory, "Temp", $"seldelin-elevation-{Guid.NewGuid():N}.txt");
        try
        {
            // CreateNew fails if the name already exists, so an existing file is never reused. The
            // stream closes at once and leaves an empty file.
            using (new FileStream(resultPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
            {
            }

            var currentUser = WindowsIdentity.GetCurrent().User ??
                              throw new InvalidOperationException("Could not identify the current Windows user.");
            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var acl = new FileSecurity();
            // Protection discards inherited entries, so only the three rules below apply. Modify
            // for Administrators lets the elevated script write its result.
            acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            acl.AddAccessRule(new FileSystemAccessRule(
                currentUser,
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(
                administrators,
                FileSystemRights.Modify,
                AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(
                localSystem,
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            new FileInfo(resultPath).SetAccessControl(acl);
            return resultPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
                                   or ArgumentException)
        {
            // On any of these failures the half-prepared file is deleted on a best-effort basis,
            // and one message that suggests reopening as administrator is thrown.
            try
            {
                File.Delete(resultPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            throw new InvalidOperationException(
                "Could not prepare a shared result file for the elevated printer operation. Reopen SeldeLin Client as administrator and try again.",
                ex);
        }
    }

    /// <summary>
    /// Tries three sources and returns the first that yields text. First comes everything after the
    /// wrapper's error marker, including the appended standard error. Next are the Message strings
    /// of a CLIXML block. Last are the final five non-empty lines. For example, output
    /// 'x\r\n__SELDELIN_ERROR__Denied\r\n' yields 'Denied'.
    /// </summary>
    private static string ReadablePowerShellError(string output)
    {
        const string prefix = "__SELDELIN_ERROR__";
        var markerIndex = output.IndexOf(prefix, StringComparison.Ordinal);
        if (markerIndex >= 0) return output[(markerIndex + prefix.Length)..].Trim();

        var clixmlIndex = output.IndexOf("#< CLIXML", StringComparison.Ordinal);
        if (clixmlIndex >= 0)
        {
            var xml = output[(clixmlIndex + "#< CLIXML".Length)..].Trim();
            try
            {
                var document = XDocument.Parse(xml);
                // In PowerShell's CLIXML serialization, each message is an S element whose N
                // attribute is 'Message'.
                var messages = document.Descendants()
                    .Where(element => element.Name.LocalName == "S" &&
                                      (string?)element.Attribute("N") == "Message")
                    .Select(element => element.Value.Trim())
                    .Where(message => message.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                if (messages.Length > 0) return string.Join(Environment.NewLine, messages);
            }
            catch (XmlException)
            {
            }
        }

        // Malformed XML, or XML without messages, also falls through to this last-lines fallback.
        var lines = output
            .Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .TakeLast(5)
            .ToArray();
        return lines.Length == 0 ? "Windows printer operation failed." : string.Join(Environment.NewLine, lines);
    }

    private static bool IsAccessDenied(string error)
    {
        // The text is lower-cased once and checked for substrings, so 'Access Is Denied' matches
        // too.
        var value = error.ToLowerInvariant();
        return new[]
        {
            "access is denied", "access was denied", "access denied", "unauthorizedaccess",
            "0x80070005", "requires elevation"
        }.Any(value.Contains);
    }

    /// <summary>
    /// PowerShell decodes -EncodedCommand as Base64 over UTF-16LE, which is what Encoding.Unicode
    /// produces.
    /// </summary>
    private static string EncodeCommand(string script) =>
        Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

    private static string Quote(string value)
    {
        // PowerShell also treats the typographic single quotes U+2018 to U+201B as quote
        // characters, so each one is doubled like the ASCII quote and the value stays one literal.
        // For example, O'Neil becomes 'O''Neil'.
        var escaped = value.Replace("'", "''", StringComparison.Ordinal);
        foreach (var quote in new[] { "\u2018", "\u2019", "\u201A", "\u201B" })
            escaped = escaped.Replace(quote, quote + quote, StringComparison.Ordinal);
        return "'" + escaped + "'";
    }

    private static void ValidatePrinterName(string value, int maximumLength, string error)
    {
        // Rejects null, blank and over-long names, and any character below space, such as tab, CR
        // or LF.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength || value.Any(character => character < ' '))
            throw new InvalidOperationException(error);
    }
}

/// <summary>
/// Thrown when the cloud's answer cannot be turned into a Windows printer, so nothing is installed.
/// </summary>
internal sealed class PrinterIntegrationUnavailable(string message) : Exception(message);
