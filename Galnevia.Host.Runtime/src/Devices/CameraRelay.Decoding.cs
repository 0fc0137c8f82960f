/*
 * The rest of the camera relay's worker: each picture the reassembler completes is checked against
 * the stream and the negotiated budget, decoded and shown. A picture of another stream, one past
 * the budget or one that follows a lost or refused picture before the next keyframe is not
 * decoded; skipping asks the connected device for a keyframe.
 */
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Devices;

internal sealed partial class CameraRelay
{
    /// <summary>Takes one picture completed by the reassembler, on the worker thread.</summary>
    private void OnFrame(Galnevia.Transport.Video.VideoFrame frame)
    {
        DeviceCounters.Add(ref Scope.Counters.CamFramesAssembled);
        // The relay takes one stream: the one its redirect id names.
        if (frame.StreamId != RedirectId)
        {
            DeviceCounters.Add(ref Scope.Counters.CamStreamsRefused);
            return;
        }

        // After a picture was lost, only a keyframe can start decoding again.
        if (frame.IsKeyframe)
            _skipUntilKeyframe = false;
        if (_skipUntilKeyframe || !frame.IsComplete)
        {
            Skip();
            return;
        }

        // The picture and its bytes must fit the budget the answer advertised.
        if (!_frameRate.TryTake() || !_byteRate.TryTake(frame.Data.Length))
        {
            DeviceCounters.Add(ref Scope.Counters.CamFramesRateLimited);
            Skip();
            return;
        }

        Media.VideoFrame? picture;
        try
        {
            picture = _decoder.Decode(frame.Data, (long)Math.Min(frame.CaptureMicros, long.MaxValue));
        }
        catch (Media.VideoCodecException exception)
        {
            Scope.Logger.LogDebug(exception, "A picture of the camera {RedirectId} could not be decoded", RedirectId);
            _skipUntilKeyframe = true;
            NoteDecodeFailure();
            return;
        }

        // The decoder may hold a picture back; nothing is shown then.
        if (picture is null)
            return;
        try
        {
            _consecutiveFailures = 0;
            DeviceCounters.Add(ref Scope.Counters.CamFramesDecoded);
            // A picture of another size than the negotiated one is not shown.
            if (picture.Width != _configuration.Width || picture.Height != _configuration.Height)
            {
                DeviceCounters.Add(ref Scope.Counters.CamPicturesRefused);
                return;
            }

            Present(picture);
        }
        finally
        {
            picture.Dispose();
        }
    }

    /// <summary>Leaves pictures undecoded until the next keyframe, and asks for one.</summary>
    private void Skip()
    {
        DeviceCounters.Add(ref Scope.Counters.CamFramesSkipped);
        _skipUntilKeyframe = true;
        RequestKeyframe();
    }
}
