/*
 * Declares an abstract base with two static members that always return null, and marker attributes
 * that hold no state. Each attribute constructor ignores its string argument, so the value
 * survives only in the compiled attribute data, not in any property or field.
 */
using System;
namespace AspectWeaver.Aspects
{
	public abstract class Aspect
	{
		/// <summary>
		/// Always returns null, so callers must handle a null result.
		/// </summary>
		public static string GetContextInfo()
		{
			return null;
		}

		/// <summary>
		/// Returns null rather than an empty array.
		/// </summary>
		public static object[] GetArguments()
		{
			return null;
		}
	}

	/// <summary>
	/// May be placed on any of the listed targets, and repeated on the same element.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly |
	                AttributeTargets.Module |
					AttributeTargets.Class |
					AttributeTargets.Struct |
					AttributeTargets.Enum |
					AttributeTargets.Constructor |
					AttributeTargets.Method |
					AttributeTargets.Property |
					AttributeTargets.Field |
					AttributeTargets.Event |
					AttributeTargets.Interface |
					AttributeTargets.Parameter |
					AttributeTargets.Delegate |
					AttributeTargets.ReturnValue,
					AllowMultiple = true)]
	public class IntroduceAttribute : Attribute
	{
		/// <summary>
		/// Lets the attribute be applied with no target string.
		/// </summary>
		public IntroduceAttribute()
		{

		}

		/// <summary>
		/// The argument is discarded and can be read back only through attribute metadata.
		/// </summary>
		public IntroduceAttribute(string targetXPath)
		{

		}
	}

	/// <summary>
	/// Applies to methods only, and may be repeated so that one method can name several targets.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method,
					AllowMultiple = true)]
	public class BeforeConstructorCallAttribute : Attribute
	{
		public BeforeConstructorCallAttribute(string targetXPath)
		{

		}
	}

	[AttributeUsage(AttributeTargets.Method,
					AllowMultiple = true)]
	public class AfterConstructorCallAttribute : Attribute
	{
		public AfterConstructorCallAttribute(string targetXPath)
		{

		}
	}

	[AttributeUsage(AttributeTargets.Method,
					AllowMultiple = true)]
	public class BeforeMethodCallAttribute : Attribute
	{
		public BeforeMethodCallAttribute(string targetXPath)
		{

		}
	}

	[AttributeUsage(AttributeTargets.Method,
					AllowMultiple = true)]
	public class AfterMethodCallAttribute : Attribute
	{
		public AfterMethodCallAttribute(string targetXPath)
		{

		}
	}

	[AttributeUsage(AttributeTargets.Method,
					AllowMultiple = true)]
	public class InlineAtStartAttribute : Attribute
	{
		public InlineAtStartAttribute(string targetXPath)
		{

		}
	}

	[AttributeUsage(AttributeTargets.Method,
					AllowMultiple = true)]
	public class InlineBeforeReturnAttribute : Attribute
	{
		public InlineBeforeReturnAttribute(string targetXPath)
		{

		}
	}

	[AttributeUsage(AttributeTargets.Method,
					AllowMultiple = true)]
	public class AroundBodyAttribute : Attribute
	{
		/// <summary>
		/// Like the other constructors here, this one stores nothing.
		/// </summary>
		public AroundBodyAttribute(string targetXPath)
		{

		}
	}
}
