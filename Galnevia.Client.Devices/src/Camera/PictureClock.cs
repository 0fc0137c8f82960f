/*
 * Chooses a timestamp for each picture from the camera's own stamp and the moment the picture
 * arrived. Time keeps the last camera stamp and a count of consecutive stamps that are missing or
 * did not advance. Any advancing stamp resets the count, but three in a row switch the clock
 * permanently to arrival times. A single instance must see every picture of one camera in order,
 * because its state carries from call to call.
 */
namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// Works out what moment a picture belongs to, when the camera's own stamp cannot be believed.
/// </summary>
///
/// <remarks>
/// <para>
/// A driver may stamp its pictures with a moment that stops growing, or with none at all.
/// </para>
/// <para>
/// The moment the library gets a picture is always there, but it is further from when the picture was
/// taken, so the camera's own stamp is used for as long as it keeps growing.
/// </para>
/// <para>
/// Once enough pictures in a row have had no stamp, or one no later than the last, the camera's stamps are
/// given up on for good and every picture is stamped with the moment the library got it.
/// </para>
/// </remarks>
internal sealed class PictureClock
{
    /// <summary>How many pictures in a row without a growing stamp there have to be before the camera's stamps are distrusted.</summary>
    ///
    /// <remarks>
    /// More than one, so that a stamp repeated or left out once does not make a camera distrusted for good.
    /// </remarks>
    public const int MaxStuckStamps = 3;

    /// <summary>The newest moment the camera has reported, for what has not reported one.</summary>
    private long _lastStamp;

    /// <summary>How many pictures in a row have reported no moment, or one no later than the last.</summary>
    private int _stuckStamps;

    /// <summary>
    /// <see langword="true"/> when the timestamp is one to distrust after all, from then on.
    /// </summary>
    private bool _useArrivalTime;

    /// <summary>Works out the moment to stamp a picture with.</summary>
    ///
    /// <param name="cameraStamp">The picture's own moment, or zero for a driver that records none.</param>
    /// <param name="arrivalTicks">The moment the library holds the picture.</param>
    /// <returns>The moment to stamp the picture with.</returns>
    public long Time(long cameraStamp, long arrivalTicks)
    {
        // A stamp of zero or less never counts as advancing. For example, stamps 100, 200, 200, 0,
        // 0 give counts 0, 0, 1, 2, 3, so the fifth picture turns arrival time on for good.
        if (cameraStamp > 0 && cameraStamp > _lastStamp)
        {
            // A moment from the camera that grew on the one before starts the count again, which keeps a
            // driver that leaves a moment out every other picture from being distrusted.
            _stuckStamps = 0;
        }
        else
        {
            // A lower stamp also counts here, yet it still becomes the new last stamp below: after
            // 200, then 150, a 160 counts as advancing again.
            _stuckStamps++;
        }

        // Advanced past the moment taken from the camera even where that moment was not used, so that things
        // only count once the timestamp has really stopped.
        if (cameraStamp > 0)
            _lastStamp = cameraStamp;

        // Only once there have been enough of these in a row, rather than deciding on the one: a driver's
        // stamp repeating once and moving on again is the same driver.
        if (_stuckStamps >= MaxStuckStamps)
            _useArrivalTime = true;

        // Read as (_useArrivalTime || cameraStamp <= 0) ? arrival : camera. Below the threshold, a
        // repeated positive stamp is still returned as the camera gave it, and only a missing
        // stamp falls back to arrival time.
        return _useArrivalTime || cameraStamp <= 0 ? arrivalTicks : cameraStamp;
    }
}
