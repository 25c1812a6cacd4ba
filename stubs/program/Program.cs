// Stand-in for the AnyLogic model generator that `stream` starts as program.exe: it checks the
// scheme in input.txt and writes it as a plain XML model into the file named by its one argument.
// Exit codes are the ones that Form1.check() and Form1.proceed() report.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace stream.generator
{
    static class Program
    {
        static int Main(string[] args)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines("input.txt");
            }
            catch (Exception)
            {
                return 201;
            }

            // One element a line: number, type, source, sink, parameter, initial value.
            var elements = new List<string[]>();
            var ends = new List<int[]>();
            foreach (string line in lines.Where(l => l.Trim().Length > 0))
            {
                string[] fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int number, source, sink;
                if (fields.Length != 6 || !int.TryParse(fields[0], out number)
                    || !int.TryParse(fields[2], out source) || !int.TryParse(fields[3], out sink))
                    return 203;
                elements.Add(fields);
                ends.Add(new[] { source, sink });
            }

            if (elements.Any(e => e[1].Length != 1 || "ECRLIecrli".IndexOf(e[1][0]) < 0))
                return 100;
            if (ends.Any(e => e[0] == e[1]))
                return 101;
            if (!IsChain(ends))
                return 102;
            if (!elements.Any(e => "EeCc".IndexOf(e[1][0]) >= 0))
                return 103;

            string model = "  <Model>\r\n";
            foreach (string[] e in elements)
                model += string.Format("    <Element Number=\"{0}\" Type=\"{1}\" Source=\"{2}\" Sink=\"{3}\" Parameter=\"{4}\" Initial=\"{5}\"/>\r\n",
                    e.Select(SecurityElement.Escape).ToArray());
            model += "  </Model>\r\n";

            try
            {
                // A file that exists already gets the new model appended before its closing tag.
                string text = File.Exists(args[0]) ? File.ReadAllText(args[0])
                    : "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Models>\r\n</Models>\r\n";
                int end = text.LastIndexOf("</Models>");
                if (end < 0)
                    return 202;
                File.WriteAllText(args[0], text.Insert(end, model));
            }
            catch (Exception)
            {
                return 201;
            }
            return 0;
        }

        // The elements are edges between their source and sink nodes: they must join every node
        // into one piece, and each node must be touched by two elements at least.
        static bool IsChain(List<int[]> ends)
        {
            var touching = new Dictionary<int, List<int[]>>();
            foreach (int[] e in ends)
                foreach (int node in e)
                {
                    if (!touching.ContainsKey(node))
                        touching[node] = new List<int[]>();
                    touching[node].Add(e);
                }
            if (touching.Values.Any(t => t.Count < 2))
                return false;

            var reached = new HashSet<int>();
            var next = new Stack<int>(touching.Keys.Take(1));
            while (next.Count > 0)
            {
                int node = next.Pop();
                if (reached.Add(node))
                    foreach (int[] e in touching[node])
                        next.Push(e[0] == node ? e[1] : e[0]);
            }
            return reached.Count == touching.Count;
        }
    }
}
