// Compile-only placeholders for issue 10 (screen sharing, remote control, recording, updates,
// chat images). Nothing here works yet: every member throws NotImplementedException. Each block
// is to be replaced by a real file; constructors of types the main window builds at startup do
// not throw.
using System.Runtime.InteropServices;
using System.Windows;
using GalreLor.Audio;

namespace GalreLor
{
    public partial class MainWindow
    {

        private void SimulateMouseMove(double x, double y) => throw new NotImplementedException();
        private void SimulateMouseButton(double x, double y, string button, bool down) => throw new NotImplementedException();
        private void SimulateMouseWheel(double x, double y, int delta) => throw new NotImplementedException();
        private void SimulateKey(int virtualKey, bool keyUp) => throw new NotImplementedException();
        private bool IsInjectedRemoteMouseButtonPressed(string button) => throw new NotImplementedException();
        private bool IsInjectedRemoteKeyPressed(int virtualKey) => throw new NotImplementedException();
        private bool LocalMouseHasPriority() => throw new NotImplementedException();
        private bool IsOverSharingControls(double x, double y) => throw new NotImplementedException();
        private void ReleaseAllRcInput() => throw new NotImplementedException();
        private void ReleaseInjectedRemoteInput() => throw new NotImplementedException();
        private void InstallLocalMouseHook() => throw new NotImplementedException();
        private void UninstallLocalMouseHook() => throw new NotImplementedException();

        private void GrantRemoteControl(Guid clientId, string name) => throw new NotImplementedException();
        private void RevokeRemoteControl(bool notify = true) => throw new NotImplementedException();
        private void ResetRemoteController() => throw new NotImplementedException();
        private void RefreshRemoteControlState() => throw new NotImplementedException();
        private void GrantPendingAutoControl() => throw new NotImplementedException();
        private void CancelInputElevation() => throw new NotImplementedException();
        private void RestoreElevatedController() => throw new NotImplementedException();

        private void QueueRemoteCopyRequest(Guid requesterId, Guid requestId) => throw new NotImplementedException();
        private void QueueRemotePaste(string text) => throw new NotImplementedException();
        private void QueueRemoteFormattedPaste(string text, string? rtf, string? html) => throw new NotImplementedException();
        private static long GetRemoteClipboardPayloadSize(string? text, string? rtf, string? html) => throw new NotImplementedException();
        private void CancelRemotePastes() => throw new NotImplementedException();
        private void CancelPendingRemoteCopyRequest() => throw new NotImplementedException();
        private void ApplyRemoteCopyResponse(QuavoVex.RalbeZo response) => throw new NotImplementedException();
    }
}
