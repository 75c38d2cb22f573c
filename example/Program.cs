// Example host: does the host math program's part, and no more. It starts the plug-in, lists its
// functions and evaluates the call given on the command line, e.g.  owabs "-1 2; 3.5 -4"
// (each argument a number, or a matrix with rows split by ';' and elements by spaces).
using System;
using System.Globalization;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

static class Program
{
    /// <summary>
    /// Lists the plug-in's functions, then, if a call is given, evaluates it by each of the
    /// plug-in's two entry points and prints both results.
    /// </summary>
    static void Main(string[] argv)
    {
        var plugin = new OctaveCppMathLibrary.Plugin();
        plugin.Initialize();
        foreach (TermInfo info in plugin.GetTermsHandled(new SessionProfile()))
            Console.WriteLine("{0}({1}) - {2}", info.Text, info.ArgsCount, info.Description);
        if (argv.Length > 0)
        {
            // The argument count is the number of command-line words after the function name, so
            // owabs "-1 2; 3.5 -4" gives owabs with one argument.
            var call = new Term(argv[0], TermType.Function, argv.Length - 1);
            // Each argument becomes postfix terms; a 2 x 2 matrix becomes nine: the four elements,
            // 2, 2, then mat.
            Term[][] args = argv.Skip(1).Select(arg => Parse(arg).ToTerms()).ToArray();
            var context = new Store();
            Term[] terms = null;
            bool handled = plugin.ExpressionEvaluation(call, args, ref context, ref terms);
            // The returned terms are reduced to one number only when the call was handled.
            Console.WriteLine("ExpressionEvaluation: " + (handled ? Format(Computation.NumericCalculation(terms, context)) : "not handled"));
            TNumber number = null;
            // This path takes numbers, not terms, so each argument's terms are first reduced back
            // to a number with the same context.
            handled = plugin.NumericEvaluation(call, args.Select(arg => Computation.NumericCalculation(arg, context)).ToArray(), ref number);
            Console.WriteLine("NumericEvaluation: " + (handled ? Format(number) : "not handled"));
        }
        plugin.Dispose();
    }

    /// <summary>
    /// Splits rows on ';' and elements on spaces, dropping empty pieces, so "-1 2; 3.5 -4" gives
    /// rows {-1, 2} and {3.5, -4}; a lone element becomes a plain number rather than a 1 x 1
    /// matrix.
    /// </summary>
    static TNumber Parse(string text)
    {
        string[][] rows = text.Split(';').Select(row => row.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
        if (rows.Length == 1 && rows[0].Length == 1)
            return new TNumber(double.Parse(rows[0][0], CultureInfo.InvariantCulture));
        // The column count comes from the first row.
        var matrix = new double[rows.Length, rows[0].Length];
        for (int i = 0; i < rows.Length; i++)
            for (int j = 0; j < rows[0].Length; j++)
                matrix[i, j] = double.Parse(rows[i][j], CultureInfo.InvariantCulture);
        return new TNumber(matrix);
    }

    /// <summary>
    /// Prints in the layout Parse reads, so the matrix {{1, 2}, {3.5, 4}} comes out as "1 2; 3.5
    /// 4".
    /// </summary>
    static string Format(TNumber number)
    {
        if (number.Matrix == null)
            return number.Value.ToString(CultureInfo.InvariantCulture);
        return string.Join("; ", Enumerable.Range(0, number.Matrix.GetLength(0)).Select(i =>
            string.Join(" ", Enumerable.Range(0, number.Matrix.GetLength(1)).Select(j => number.Matrix[i, j].ToString(CultureInfo.InvariantCulture)))));
    }
}
