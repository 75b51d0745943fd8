namespace LantaNix.Playout.Domain.Outputs;

// Enums are stored by name; the first name of each value is the stored one, and the names
// after it are other spellings that callers use for the same value.

public enum OutputProtocol { Srt, Udp, Rtmp, File, Hls, Rtmps, Segment }

public enum OutputVideoCodec { H264, H265 }

public enum OutputAudioCodec { Aac, Mp2 }

public enum OutputEncoder { Software, Nvenc, Qsv, Vaapi, Amf, VideoToolbox, IntelQuickSyncH264 = Qsv, h264_amf = Amf }

public enum OutputRateControl { Cbr, Vbr, ConstantBitrate = Cbr }

public enum OutputFailurePolicy
{
    Continue, Slate, StopWhenAllRequiredLost,
    RecordAndContinue = Continue, Drop = Continue, Fallback = Slate, StopProgram = StopWhenAllRequiredLost
}

public enum SrtConnectionMode { Caller, Listener, Rendezvous }
