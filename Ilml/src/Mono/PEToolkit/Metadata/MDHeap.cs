/*
 * Wraps a metadata stream and parses its raw bytes through each subclass's FromRawData. Create
 * picks the subclass from the stream name and returns null for names it does not handle.
 */
using System;

namespace Mono.PEToolkit.Metadata
{
	/// <summary>
	/// Abstract base for Metadata stream implementations
	/// </summary>
	[CLSCompliant(false)]
	public abstract class MDHeap
	{
		protected MDStream stream; 

		protected MDHeap(MDStream stream)
		{
			this.stream = stream;
			// This virtual call runs before the subclass constructor body, so FromRawData cannot
			// rely on state that body sets.
			if(stream.RawData != null) 
				FromRawData(stream.RawData);
		}

		public MDStream Stream
		{
			get { return this.stream; }
		}

		public static MDHeap Create(MDStream stream)
		{
			MDHeap heap = null;
			switch(stream.Name)
			{
				case "#~":
				case "#-":
					heap = new TablesHeap(stream);
					break;
				case "#Strings" : 
					heap = new StringsHeap(stream);break;
				case "#GUID":
					heap = new GUIDHeap(stream);
					break;
			}
			
			return heap;
		}

		public abstract void FromRawData(byte [] rawData); 
		
	}
}
