namespace LantaNix.Playout.Domain.Inputs;

// Enums are stored by name; the first name of each value is the stored one, and the names
// after it are other spellings that callers use for the same value.

public enum LiveInputProtocol { Srt, Rtsp, Rtmp, Udp, Hls, SrtListener, WebRtcWhip }

public enum LiveInputAudioMode { Source, Silence, Decode = Source }

public enum LiveInputReturnPolicy { Manual, Automatic }

public enum LiveInputSrtMode { Caller, Listener, Rendezvous }

public enum LiveInputRtspTransport { Tcp, Udp }

public enum LiveInputAuthenticationMode
{
    None, UsernamePassword, BearerToken, Cookie, QueryParameter,
    Anonymous = None, Off = None, Basic = UsernamePassword, Http = UsernamePassword, Bearer = BearerToken,
    QueryToken = QueryParameter, CmcdTokenQuery = QueryParameter
}
