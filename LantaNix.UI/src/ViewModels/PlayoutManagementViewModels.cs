/*
 * Immutable display records for the playout screens. One is a live input record that turns its raw
 * settings into localized labels, badge tones and protocol abbreviations. The others hold the
 * schedule panel layout and a pending media file's path and name.
 */
using System.Net.Sockets;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;
using System.Collections.Concurrent;
using LibVLCSharp.Shared;
namespace LantaNix.UI.ViewModels;
public sealed record PlayoutLiveInputViewModel(string Id,string Name,bool Enabled,string Protocol,string SourceUri,
string AudioMode,int ConnectTimeoutMilliseconds,int LossTimeoutMilliseconds,int PrerollMilliseconds,
string ReturnPolicy,string SrtMode,int? SrtLatencyMilliseconds,string SrtStreamId,bool HasPassphrase,
string RtspTransport,long Revision,bool NormaliseLoudness=false,string AuthenticationMode="None",bool HasAuthentication=false,
bool HasCertificateAuthorities=false,string? CertificateAuthorityFingerprint=null,int? CertificateAuthorityCount=null,string? CertificateAuthorityStatus=null){
    /// <summary>
    /// Unrecognised protocol values pass through unchanged, so "Srt" shows as "SRT" but "File"
    /// stays "File".
    /// </summary>
    public string ProtocolText=>Protocol switch{"Srt"=>"SRT","Rtsp"=>"RTSP","Rtmp"=>"RTMP","Udp"=>"UDP","Hls"=>"HLS",_=>Protocol};
    public string StateText=>Enabled?Localization.Get("playoutLiveEnabled","Enabled"):Localization.Get("playoutLiveDisabled","Disabled");
    public string StateTone=>Enabled?"Healthy":"Muted";
    /// <summary>
    /// The match is exact and case-sensitive, so any mode other than "Silence" is labelled as
    /// source audio.
    /// </summary>
    public string AudioText=>AudioMode=="Silence"?Localization.Get("playoutLiveAudioSilence","Silence"):Localization.Get("playoutLiveAudioSource","Source audio");
    /// <summary>
    /// Only the exact value "Automatic" gets the automatic-return label, and every other policy
    /// reads as staying on fallback.
    /// </summary>
    public string ReturnText=>ReturnPolicy=="Automatic"?Localization.Get("playoutLiveReturnAutomatic","Automatic return"):Localization.Get("playoutLiveReturnManual","Stay on fallback");
    public bool IsLevelled=>NormaliseLoudness;
    public string LevelledText=>Localization.Get("playoutLiveLoudnessBadge","Levelled");
    /// <summary>
    /// Controls that render the record directly show the input's name.
    /// </summary>
    public override string ToString()=>Name;
}
public sealed record PlayoutSchedulePanelState(bool LibraryOpen,bool PreviewOpen,double LibraryWidth,double PreviewWidth);
public sealed record PendingMediaFileViewModel(string FullPath,string FileName);
