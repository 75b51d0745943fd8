namespace LantaNix.Playout.Domain.Media;

// Enums are stored by name; the first name of each value is the stored one, and the names
// after it are other spellings that callers use for the same value.

public enum MediaAssetKind { Video, Audio, Still, Slate, Other }

public enum MediaAgeRating { Unrated, Zero, Six, Twelve, Sixteen, Eighteen }

public enum MediaStreamKind { Video, Audio, Subtitle, Data }

public enum VideoScanMode
{
    Unknown, Progressive, TopFieldFirst, BottomFieldFirst,
    InterlacedTopFieldFirst = TopFieldFirst, InterlacedBottomFieldFirst = BottomFieldFirst, OneFieldFirst = TopFieldFirst
}

public enum AudioNormalisationPolicy { Off, EbuR128, Disabled = Off }

public enum MediaAvailabilityState { Available, Missing, Moved, Inaccessible, Accessible = Available }

public enum MediaIngestState
{
    Pending, Inspecting, Hashing, Probing, QualityControl, Committing, Completed, Failed, Cancelled,
    Ready = Completed
}

public enum MediaQcJobState { Pending, Running, Completed, Failed, Cancelled }

public enum MediaQcVerdict { Ready, Warning, Rejected, Failed, Pass = Ready, Blocking = Rejected }

public enum MediaStorageKind { LocalVolume, Unc }
