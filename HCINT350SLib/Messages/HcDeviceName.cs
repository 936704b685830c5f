/*
 * Holds the seven text parts of the device name, each filled by a separate reply, and joins them
 * into one display string.
 */
using System;

namespace HCINT350SLib.Messages
{
    public class HcDeviceName
    {
        public string Part0 { get; set; }
        public string Part1 { get; set; }
        public string Part2 { get; set; }
        public string Part3 { get; set; }
        public string Part4 { get; set; }
        public string Part5 { get; set; }
        public string Part6 { get; set; }

        /// <summary>
        /// Parts 1 to 6 come first and part 0 goes in parentheses at the end. Each part is trimmed
        /// of spaces, and a missing part becomes empty but keeps its separator. For example, part 0
        /// "X", part 1 "A", part 2 "B" and the rest null give "A B     (X)".
        /// </summary>
        public override string ToString() => string.Format(
                "{1} {2} {3} {4} {5} {6} ({0})",
                Part0?.Trim(' ') ?? string.Empty,
                Part1?.Trim(' ') ?? string.Empty,
                Part2?.Trim(' ') ?? string.Empty,
                Part3?.Trim(' ') ?? string.Empty,
                Part4?.Trim(' ') ?? string.Empty,
                Part5?.Trim(' ') ?? string.Empty,
                Part6?.Trim(' ') ?? string.Empty);
    }
}
