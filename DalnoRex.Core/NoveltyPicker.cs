using System;
using System.Collections.Generic;

namespace DalnoRex.Core
{
    public static class NoveltyPicker
    {
        public const int PoolMax = 40;
        static readonly string[] Markers =
        {
            "novidade", "lancamento", "recente", "estreia",
            "novo", "nova", "novos", "novas", "new"
        };

        public static bool IsNovelty(string name, int currentYear)
        {
            string n = TextNorm.Normalize(name);
            if (n.Length == 0) return false;
            foreach (var m in Markers)
                if (n.Contains(m)) return true;
            if (currentYear > 0)
            {
                if (n.Contains(currentYear.ToString())) return true;
                if (n.Contains((currentYear - 1).ToString())) return true;
            }
            return false;
        }

        public static List<string> MatchingNames(IEnumerable<string> names, int currentYear)
        {
            var outp = new List<string>();
            if (names == null) return outp;
            foreach (var n in names)
                if (IsNovelty(n, currentYear)) outp.Add(n);
            return outp;
        }

        public static List<T> ShuffledCopy<T>(IReadOnlyList<T> input, Random rnd)
        {
            var outp = input == null ? new List<T>() : new List<T>(input);
            if (rnd == null) rnd = new Random();
            for (int i = outp.Count - 1; i > 0; i--)
            {
                int j = rnd.Next(i + 1);
                (outp[i], outp[j]) = (outp[j], outp[i]);
            }
            return outp;
        }

        public static List<T> CapPool<T>(IReadOnlyList<T> input, int max)
        {
            var outp = new List<T>();
            if (input == null) return outp;
            int n = Math.Min(input.Count, Math.Max(0, max));
            for (int i = 0; i < n; i++) outp.Add(input[i]);
            return outp;
        }
    }
}
