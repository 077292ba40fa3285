/*
 * Deterministic stress kernels whose outputs depend only on their inputs, so a changed result
 * under load points to a computation or memory error. Cpu runs a long xorshift integer hash
 * interleaved with a floating-point recurrence and folds both into a 64-bit fingerprint. Fill
 * writes a pseudo-random or walking-bit pattern, and Verify rebuilds the same sequence from the
 * same mode and seed to count mismatched words.
 */
using System;

namespace NorneRia
{
    /// <summary>CPU·메모리 스트레스 커널. 결과가 결정적이므로 기대값과 비교해
    /// 부하 중 계산 오류·메모리 오류를 찾아낼 수 있습니다.</summary>
    internal static class StressKernels
    {
        /// <summary>CPU 커널 정수 해시의 기준 기대값(자기 점검용).</summary>
        public const uint IntRef = 115580934u;

        // ── CPU: xorshift 정수 해시 + 부동소수점 연산 혼합 ──
        public static ulong Cpu(uint seed, out uint intHash)
        {
            uint x = seed * 2654435761u + 12345u, h = 2166136261u;
            // A zero xorshift state would stay zero forever, so it is forced to 1.
            if (x == 0) x = 1;
            double d = 1.0 + (seed & 1023) * 0.001;
            double r = 0.0;
            for (int i = 0; i < 120000; i++)
            {
                x ^= x << 13; x ^= x >> 17; x ^= x << 5;
                h = unchecked((h ^ x) * 16777619u);
                h = (h << 7) | (h >> 25);
                double t = (x & 65535) + 1.0;
                d = Math.Sqrt(d * t + 3.0) / (1.0 + d * 0.25) + t * 1e-5;
                r += d * 0.5 - Math.Floor(d * 0.5);
            }
            intHash = h;
            // The fingerprint mixes the accumulated fraction bits, the integer hash in the high
            // half and shifted bits of the final d.
            return (ulong)BitConverter.DoubleToInt64Bits(r)
                 ^ ((ulong)h << 32) ^ ((ulong)BitConverter.DoubleToInt64Bits(d) >> 7);
        }

        // ── 메모리: xorshift 난수 패턴(mode 0) 또는 이동 비트 패턴(mode 1, mode 2는 반전) ──
        public static void Fill(ulong[] a, int mode, ulong seed)
        {
            if (mode == 0)
            {
                // Setting the low bit keeps the xorshift state non-zero.
                ulong x = seed | 1ul;
                for (int i = 0; i < a.Length; i++) { x ^= x << 13; x ^= x >> 7; x ^= x << 17; a[i] = x; }
            }
            else
            {
                // k shifts where the single set bit starts; any mode other than 0 walks that bit,
                // and only mode 2 inverts it.
                int k = (int)(seed & 63);
                ulong flip = mode == 2 ? ~0ul : 0ul;
                for (int i = 0; i < a.Length; i++) a[i] = (1ul << ((i + k) & 63)) ^ flip;
            }
        }

        /// <summary>
        /// Must use the same mode and seed as Fill; returns the number of mismatched words and the
        /// index of the first one, or -1.
        /// </summary>
        public static int Verify(ulong[] a, int mode, ulong seed, out int firstBad)
        {
            int bad = 0; firstBad = -1;
            if (mode == 0)
            {
                ulong x = seed | 1ul;
                for (int i = 0; i < a.Length; i++)
                {
                    x ^= x << 13; x ^= x >> 7; x ^= x << 17;
                    if (a[i] != x) { if (bad++ == 0) firstBad = i; }
                }
            }
            else
            {
                int k = (int)(seed & 63);
                ulong flip = mode == 2 ? ~0ul : 0ul;
                for (int i = 0; i < a.Length; i++)
                    if (a[i] != ((1ul << ((i + k) & 63)) ^ flip))
                    { if (bad++ == 0) firstBad = i; }
            }
            return bad;
        }
    }
}
