/*
 * Exposes an element-wise absolute value function to the host's function interface. Both
 * evaluation paths use Abs. The expression path first has the host numerically evaluate the
 * argument terms and then turns the number back into terms. The numeric path receives a number
 * that is already computed. A scalar yields its absolute value, and a matrix yields a copy with
 * each element made non-negative.
 */
using System;
using System.Runtime.InteropServices;
using SMath.Math;
using SMath.Manager;
using SMath.Math.Numeric;

namespace CppMathLibrary
{
    public class owabs : IFunction, IDisposable
    {
        private Term info;
        public static int[] Arguments;

        public virtual TermInfo GetTermInfo(string lang)
        {
            string description = "the absolute value of the elements of X.";
            ArgumentInfo[] arguments = new ArgumentInfo[] { new ArgumentInfo(ArgumentSections.Matrix) };
            return new TermInfo(info.Text, info.Type, description, FunctionSections.Unknown, true, arguments);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            // X comes as unevaluated terms: the host evaluates them, and the result goes back as terms.
            result = Abs(Computation.NumericCalculation(args[0], context)).ToTerms();
            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool NumericEvaluation(Term root, TNumber[] args, ref TNumber result)
        {
            // Only the first argument is read, so any further arguments are ignored.
            result = Abs(args[0]);
            return true;
        }

        private static TNumber Abs(TNumber x)
        {
            if (x.Matrix == null)
                return new TNumber(Math.Abs(x.Value));
            // Cloning leaves the caller's matrix unchanged; for example, [[-2, 3]] becomes a new
            // [[2, 3]].
            double[,] elements = (double[,])x.Matrix.Clone();
            for (int i = 0; i < elements.GetLength(0); i++)
                for (int j = 0; j < elements.GetLength(1); j++)
                    elements[i, j] = Math.Abs(elements[i, j]);
            return new TNumber(elements);
        }

        public virtual Term Info
        {
            get
            {
                return info;
            }
        }

        public owabs(int childCount)
        {
            // The child count is passed in by the caller, so the term's arity is not fixed here.
            info = new Term("owabs", TermType.Function, childCount);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            // Dispose(bool) has an empty body here, so nothing is released.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        static owabs()
        {
            Arguments = new int[] { 1 };
        }
    }
}
