// The library's example: moves one app's chats onto the stand-in device over a folder.
// dotnet run --project example -- <App> <SourceFolder> <TmpDir> <DeviceFolder> [ProductVersion] [Kind] [FindMyiPhone|Locked|Detached]...
using System;
using System.Threading;
using SocialAppTransfer.Stubs;
using ZALRELIN.Device.AppTransfer;
using ZALRELIN.Device.IOS;

// Fewer than the four fixed arguments ends with exit code 2, the same code an unknown optional
// word gives.
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: <App> <SourceFolder> <TmpDir> <DeviceFolder> [ProductVersion] [Kind] [FindMyiPhone|Locked|Detached]...");
    return 2;
}

// Parsing ignores case; a name that is not a CustomContentTypes member throws here, before any
// work starts.
var app = Enum.Parse<CustomContentTypes>(args[0], true);
var version = new Version(14, 0);
var kind = TransferKind.BackupToDevice;
var device = new FolderDevice(args[3], "00008030-0000000000000001", version);
foreach (string word in args[4..])
{
    // A bare number such as 12 becomes version 12.0. It is tested first because Version.TryParse
    // rejects a lone number, while "12.4" falls through to the next branch.
    if (int.TryParse(word, out int major))
    {
        device.BaseDevice.Info.ProductVersion = new Version(major, 0);
    }
    else if (Version.TryParse(word, out Version parsed))
    {
        device.BaseDevice.Info.ProductVersion = parsed;
    }
    else if (Enum.TryParse(word, true, out TransferKind k) && Enum.IsDefined(k))
    {
        kind = k;
    }
    else if (word.Equals("FindMyiPhone", StringComparison.OrdinalIgnoreCase))
    {
        device.BaseDevice.Info.FindMyiPhone = true;
    }
    else if (word.Equals("Locked", StringComparison.OrdinalIgnoreCase))
    {
        device.Locked = true;
    }
    else if (word.Equals("Detached", StringComparison.OrdinalIgnoreCase))
    {
        device.BaseDevice.IsArrived = false;
    }
    else
    {
        Console.Error.WriteLine("unknown word: " + word);
        return 2;
    }
}

// The completion callback runs on the task's background thread, so the main thread blocks on this
// event until the callback sets it.
var done = new ManualResetEventSlim();
bool succeeded = false;
ISocialAppDataTransferTask task = new SocialAppDataTransfer(null, device).TransferSocialAppDataTask(args[1], args[2], kind, app, (ok, code, text, state) =>
{
    succeeded = ok;
    // Codes that BackupErrorCode does not define, 0 among them, print without a name.
    string name = Enum.IsDefined((BackupErrorCode)code) ? " " + (BackupErrorCode)code : "";
    Console.WriteLine("{0}: ErrorCode {1}{2} {3}", ok ? "Succeeded" : "Failed", code, name, text);
    done.Set();
}, null);
task.TransferStep += (oldStep, newStep) => Console.WriteLine("Step {0} -> {1}", oldStep, newStep);
task.StepProgress += (step, progress) => Console.WriteLine("  {0}: {1}%", step, progress);
done.Wait();
// Exit code 0 means success and 1 failure; 2 is used only for bad arguments.
return succeeded ? 0 : 1;
