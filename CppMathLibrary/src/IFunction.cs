/*
 * Contract for one handled function: Info is the term it matches, GetTermInfo describes it for a
 * language, and each evaluation returns true on success.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
namespace CppMathLibrary
{
	internal interface IFunction
	{
		[return: MarshalAs(UnmanagedType.U1)]
		bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result);
		[return: MarshalAs(UnmanagedType.U1)]
		bool NumericEvaluation(Term root, TNumber[] args, ref TNumber result);
		TermInfo GetTermInfo(string lang);
		Term Info
		{
			get;
		}
	}
}
