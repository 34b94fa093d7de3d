/*
 * Wraps an int in an immutable value type that compares equal and orders by that int alone.
 */
using System;

namespace WinPanel;

public readonly struct Seconds {

	public int Value { get; }

	public Seconds(int value) => Value = value;

	/// <summary>
	/// Null or any non-Seconds object is unequal; == and != delegate here, so all equality rests on
	/// Value.
	/// </summary>
	public override bool Equals(object? obj) =>
		obj is Seconds s && Value == s.Value;

	public override int GetHashCode() => Value.GetHashCode();

	// operator implementations
	public static bool operator ==(Seconds left, Seconds right) => left.Equals(right);

	public static bool operator !=(Seconds left, Seconds right) => !(left == right);

	/// <summary>
	/// Only strict &lt; and &gt; are defined, so callers cannot use &lt;= or &gt;= on Seconds.
	/// </summary>
	public static bool operator <(Seconds left, Seconds right) => left.Value < right.Value;

	public static bool operator >(Seconds left, Seconds right) => left.Value > right.Value;
}
