/*
 * Bundles the RTMP and playout view models with a server reservation and an optional refresh
 * reservation, all released together by Dispose under the owner's admission lock. It also declares
 * enums for group flags and group notice actions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private sealed class LocalUpdateReservation(
        MainViewModel owner,
        RTMPViewModel rtmpViewModel,
        PlayoutWorkspaceViewModel playoutViewModel,
        IDisposable serverReservation) : IDisposable
    {
        internal RTMPViewModel RtmpViewModel { get; } = rtmpViewModel;
        internal PlayoutWorkspaceViewModel PlayoutViewModel { get; } = playoutViewModel;
        internal IDisposable? RefreshReservation { get; set; }

        public void Dispose()
        {
            lock (owner._moduleAdmissionGate)
            {
                if (_disposed) return;
                // Once shutdown has begun, the reservation is only marked disposed, and neither
                // held reservation is disposed here.
                if (owner._moduleShutdownStarted)
                {
                    _disposed = true;
                    return;
                }
                RefreshReservation?.Dispose();
                serverReservation?.Dispose();
                _disposed = true;
                // The owner's field is cleared only while it still holds this instance, so a
                // different reservation stored there is left in place.
                if (ReferenceEquals(owner._updateReservation, this))
                    owner._updateReservation = null;
            }
        }

        private bool _disposed;
    }

    public enum GroupFlag
    {
        Autostart,
        AutoRestart
    }

    public enum GroupNoticeAction
    {
        None,
        ReplaceAddresses,
        UndoReplacement,
        DuplicatedToRoot
    }
}
