// Stand-in for the host math program's API (namespaces SMath.Manager, SMath.Math, SMath.Math.Numeric),
// which no registry serves: only the members that the plug-in, its function library and the example
// call. Numbers are reals or matrices of reals; terms are in the host's postfix form: a number is one
// operand term, an r x c matrix its elements row by row, then r and c, then the function "mat".
using System;
using System.Collections.Generic;
using System.Globalization;
using SMath.Manager;
using SMath.Math.Numeric;

namespace SMath.Manager
{
    public enum TermType { Operand, Function }

    public enum ArgumentSections { Matrix }

    public enum FunctionSections { Unknown }

    public class Term
    {
        public Term(string text, TermType type, int argsCount)
        {
            Text = text;
            Type = type;
            ArgsCount = argsCount;
        }

        public string Text { get; private set; }
        public TermType Type { get; private set; }
        public int ArgsCount { get; private set; }

        public override bool Equals(object obj)
        {
            Term other = obj as Term;
            return other != null && other.Text == Text && other.Type == Type && other.ArgsCount == ArgsCount;
        }

        public override int GetHashCode()
        {
            return (Text ?? "").GetHashCode() ^ (int)Type ^ ArgsCount;
        }
    }

    public class ArgumentInfo
    {
        public ArgumentInfo(ArgumentSections section)
        {
        }
    }

    public class TermInfo
    {
        public TermInfo(string text, TermType type, string description, FunctionSections section, bool visible, ArgumentInfo[] arguments)
        {
            Text = text;
            Description = description;
            ArgsCount = arguments.Length;
        }

        public string Text { get; private set; }
        public string Description { get; private set; }
        public int ArgsCount { get; private set; }
    }

    public class SessionProfile
    {
    }

    public static class GlobalParams
    {
        public static string CurLang3Letter = "ENG";
    }

    public class AssemblyInfo
    {
        public AssemblyInfo(string title, Version version, Guid guid)
        {
        }
    }

    public interface IPluginLowLevelEvaluation : IDisposable
    {
        AssemblyInfo[] Dependences { get; }
        void Initialize();
        TermInfo[] GetTermsHandled(SessionProfile sessionProfile);
        bool ExpressionEvaluation(Term root, Term[][] args, ref SMath.Math.Store context, ref Term[] result);
    }

    public interface IPluginMathNumericEvaluation
    {
        bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result);
    }
}

namespace SMath.Math
{
    /// <summary>The session's variables and settings; the stand-in has none.</summary>
    public class Store
    {
    }

    public static class Computation
    {
        /// <summary>Evaluates terms in postfix form (numbers and "mat" only) to a number.</summary>
        public static TNumber NumericCalculation(Term[] terms, Store context)
        {
            Stack<TNumber> stack = new Stack<TNumber>();
            foreach (Term term in terms)
            {
                if (term.Type == TermType.Operand)
                {
                    stack.Push(new TNumber(double.Parse(term.Text, CultureInfo.InvariantCulture)));
                    continue;
                }
                if (term.Text != "mat" || term.ArgsCount < 2 || stack.Count < term.ArgsCount)
                    throw new ArgumentException("cannot evaluate " + term.Text);
                int cols = (int)stack.Pop().Value;
                int rows = (int)stack.Pop().Value;
                if (rows < 1 || cols < 1 || rows * cols != term.ArgsCount - 2)
                    throw new ArgumentException("wrong matrix size");
                double[,] matrix = new double[rows, cols];
                for (int i = rows * cols - 1; i >= 0; i--)
                    matrix[i / cols, i % cols] = stack.Pop().Value;
                stack.Push(new TNumber(matrix));
            }
            if (stack.Count != 1)
                throw new ArgumentException("terms do not make one number");
            return stack.Pop();
        }
    }
}

namespace SMath.Math.Numeric
{
    /// <summary>A real number, or a matrix of them.</summary>
    public class TNumber
    {
        public TNumber(double value)
        {
            Value = value;
        }

        public TNumber(double[,] matrix)
        {
            Matrix = matrix;
        }

        public double Value { get; private set; }

        /// <summary>The elements, or null for a plain number.</summary>
        public double[,] Matrix { get; private set; }

        public Term[] ToTerms()
        {
            if (Matrix == null)
                return new Term[] { Operand(Value) };
            List<Term> terms = new List<Term>();
            foreach (double element in Matrix)
                terms.Add(Operand(element));
            terms.Add(Operand(Matrix.GetLength(0)));
            terms.Add(Operand(Matrix.GetLength(1)));
            terms.Add(new Term("mat", TermType.Function, Matrix.Length + 2));
            return terms.ToArray();
        }

        private static Term Operand(double value)
        {
            return new Term(value.ToString(CultureInfo.InvariantCulture), TermType.Operand, 0);
        }
    }
}
