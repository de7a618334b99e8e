/*
 * Converts between UI (x, y) squares and board bit positions using index y * 8 + x, the layout
 * BitBoardUtils uses.
 */
using System.Numerics;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;

namespace OthelloDataAnalyzer.UIboardChanger
{
    public static class BoardToUi
    {
        public static void FromBitIndex(int bitIndex, out int x, out int y)
        {
            x = bitIndex % 8;
            y = bitIndex / 8;
        }

        public static bool FromBit(ulong bit, out int x, out int y)
        {
            // Rejects zero and any mask with more than one bit set, since bit & (bit - 1) clears
            // only the lowest set bit. In that case it returns x = y = -1 and false.
            if (bit == 0 || (bit & (bit - 1)) != 0)
            {
                x = y = -1;
                return false;
            }

            int idx = BitOperations.TrailingZeroCount(bit);
            FromBitIndex(idx, out x, out y);
            return true;
        }
    }

    public static class UiToBoard
    {
        public static int ToBitIndex(int x, int y)
        {
            return y * 8 + x;
        }

        public static ulong ToBit(int x, int y)
        {
            return 1UL << ToBitIndex(x, y);
        }
    }
}
