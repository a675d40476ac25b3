/*
 * Masks the middle of a card track for logging, leaving a few characters visible at each end.
 */
using System;

namespace Brarovo.Front.Api.MidaLin
{
    internal sealed class CardUtils
    {
        public static string MaskCardTrack(string track)
        {
            if (String.IsNullOrEmpty(track) || track.Length < 4)
            {
                return track;
            }

            // Example: a 10-character track gives min(5,8)=5, rounded up to 6, so 3 characters are
            // kept at each end and 4 stars sit between; tracks shorter than 4 come back unchanged.
            int unmaskedLen = Math.Min(track.Length/2, 8);
            unmaskedLen = unmaskedLen % 2 == 0 ? unmaskedLen : unmaskedLen + 1;

            int numStars = unmaskedLen/2;

            return
                $"{track.Substring(0, numStars)}{new string('*', track.Length - unmaskedLen)}{track.Substring(track.Length - numStars)}";
        }
    }
}
