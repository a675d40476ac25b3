/*
 * Lays out two receipt text columns as XML: each side is cut into chunks of half the font width,
 * emitted as "pair" rows while both sides have chunks, then as lone "left" or "right" rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Devices;

namespace Brarovo.Front.Api.FiskalyService
{
    internal partial class FiskalyService : ICashRegister
    {
        private static IEnumerable<XElement> GetTablePairElements(string left, string right, int fontWidth)
        {
            var leftPart = SplitByLength(left, fontWidth / 2).ToArray();
            var rightPart = SplitByLength(right, fontWidth / 2).ToArray();

            // With fontWidth 32, 25 left and 5 right characters give a pair (16 and 5 characters),
            // then a left row of 9.
            for (var i = 0; i < Math.Max(leftPart.Length, rightPart.Length); i++)
            {
                if (leftPart.Length > i && rightPart.Length > i)
                    yield return new XElement("pair", new XAttribute("left", leftPart[i]), new XAttribute("right", rightPart[i]));
                else if (leftPart.Length > i)
                    yield return new XElement("left", leftPart[i]);
                else
                    yield return new XElement("right", rightPart[i]);
            }
        }

        public static IEnumerable<string> SplitByLength(string str, int maxLength)
        {
            // Null or empty text yields no chunks, so an empty side contributes no rows.
            if (string.IsNullOrEmpty(str))
                yield break;

            var index = 0;
            while (index < str.Length)
            {
                // The last chunk holds whatever remains and may be shorter than maxLength.
                yield return str.Substring(index, Math.Min(maxLength, str.Length - index));
                index += maxLength;
            }
        }
    }
}
