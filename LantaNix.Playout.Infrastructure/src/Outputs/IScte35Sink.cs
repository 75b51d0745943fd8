namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>Takes in-band SCTE-35 splice_insert requests for the transport streams it delivers.</summary>
public interface IScte35Sink
{
    void EnqueueSpliceInsert(uint eventId, bool outOfNetwork, double? breakDurationSeconds);
}
