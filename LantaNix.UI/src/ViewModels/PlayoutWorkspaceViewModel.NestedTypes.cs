/*
 * Nested helper types for the playout workspace view model: records for a live-input certificate
 * selection and a queued live-input save, and a reservation that hands back one semaphore slot on
 * dispose.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts.Host;
using LantaNix.UI.Services;
using LantaNix.UI.Services.ScheduleImport;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    internal sealed partial record LiveInputCertificateSelection(
        int Generation,
        string ChannelId,
        string InputId,
        CancellationToken Token);

    private sealed record PendingLiveInputSave(
        PlayoutLiveInputSaveOperation Operation,
        string ChannelId,
        string InputId,
        long? ExpectedRevision,
        int EditorGeneration,
        object[] Draft)
    {
        /// <summary>
        /// Fixed text replaces the record's generated ToString, so the ids, revision and draft
        /// values never show when an instance is formatted.
        /// </summary>
        public override string ToString() => "PendingLiveInputSave ([redacted])";
    }

    private sealed class UpdateRefreshReservation : IDisposable
    {
        private SemaphoreSlim _gate;
        private int _disposed;

        public UpdateRefreshReservation(SemaphoreSlim gate) => _gate = gate;

        public void Dispose()
        {
            // Only the first Dispose call releases the gate; later calls return early, so one
            // reservation can't free two slots.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

            try
            {
                // If the semaphore has already been disposed, Release throws and the exception is
                // ignored.
                _gate.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
