/*
 * Immutable two-value holder with value equality. Equals compares both fields with their default
 * comparers, GetHashCode folds the same two hashes in field order, and ToString fills a resource
 * format string with both values.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Pair<T0, T1>
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _first;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _second;

	public T0 First => _first;

	public T1 Second => _second;

	[DebuggerHidden]
	public Pair(T0 first, T1 second)
	{
		_first = first;
		_second = second;
	}

	[DebuggerHidden]
	public override bool Equals(object? obj)
	{
		// The same reference returns true at once. Otherwise a null or differently typed obj fails
		// the pattern match and returns false.
		if ((object)this != obj)
		{
			if (obj is Pair<T0, T1> pair && EqualityComparer<T0>.Default.Equals(_first, pair._first) && EqualityComparer<T1>.Default.Equals(_second, pair._second))
			{
				return true;
			}
			return false;
		}
		return true;
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// Uses the same default comparers as Equals, so pairs that compare equal hash alike.
		return (ConstantPool.GetInt(2) * ConstantPool.GetInt(3) + EqualityComparer<T0>.Default.GetHashCode(_first)) * ConstantPool.GetInt(3) + EqualityComparer<T1>.Default.GetHashCode(_second);
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = ResourceStrings.GetString(29159);
		object[] array = new object[ConstantPool.GetInt(4)];
		// A null field leaves a null argument, which string.Format writes as empty text.
		array[ConstantPool.GetInt(0)] = _first?.ToString();
		array[ConstantPool.GetInt(1)] = _second?.ToString();
		return string.Format(null, format, array);
	}
}
