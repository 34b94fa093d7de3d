using System;
using System.IO;

namespace WinPanel
{
	//-----------------------------------------------------------------------
	// class SlStruct14
	//-----------------------------------------------------------------------
	public sealed class SlStruct14 : SlStruct
	{
		//  public constants
		//-------------------------------

		/// <summary>
		/// Number of bytes (bits?) this datatype takes up. 
		/// </summary>
		public const int SIZE = 14;

		//  public constructors
		//-------------------------------

		/// <summary>
		/// String constructor.
		/// </summary>
		/// <param name="s">String that determines the superclass value. Must follow the standard CULTURE or parse will fail. </param>
		public SlStruct14(string s)
			: base(s, SIZE)
		{
		}

		/// <summary>
		/// Exactly 14 bytes are read, and the constructor throws if fewer remain.
		/// </summary>
		public SlStruct14(Stream inStream)
			: base(inStream, SIZE)
		{
		}

		//  public methods
		//-------------------------------

		/// <summary>
		/// Builder class providing ways to create slstruct Value.
		/// </summary>
		public class Builder : ValueBuilder
		{
			private Builder()
			{
			}

			public override Value CreateValue(string s)
			{
				return new SlStruct14(s);
			}

			public override Value CreateValue(Stream inStream)
			{
				return new SlStruct14(inStream);
			}

			public override int NumBytes
			{
				// The wire size is fixed at 14 bytes, the same for every value of this type.
				get { return SIZE; }
			}

			public static readonly Builder SINGLETON = new Builder();
		}
	}
}
