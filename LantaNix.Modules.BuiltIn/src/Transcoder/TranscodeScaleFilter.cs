/*
 * Builds an ffmpeg filter that scales video to fit inside a fixed frame while keeping the aspect
 * ratio, forces even sizes of at least 2 with square pixels, and pads the result centred.
 */
using System;

namespace LantaNix.Modules.BuiltIn.Transcoder;

public static class TranscodeScaleFilter
{
    public static string FixedFrame(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 2);
        return
            $"scale=w='max(2,trunc(min({width},{height}*dar)/2)*2)'" +
            $":h='max(2,trunc(min({height},{width}/dar)/2)*2)',setsar=1," +
            $"pad={width}:{height}:(ow-iw)/2:(oh-ih)/2";
    }
}
