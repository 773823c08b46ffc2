/*
 * Declares COM interop contracts: a dispatch interface for a container whose calls mostly pass a
 * system tag string, and a managed mirror of the stream persistence interface.
 */
using System;
using System.Runtime.InteropServices;

namespace Jigfdt.Fdt100
{
	// Fdt container interface
	[
		ComImport,
		TypeLibType(0x1040),
		Guid("036D1487-387B-11D4-86E1-00E0987270B9")
	]
	public interface IFdtContainer
	{
		/// <summary>
		/// The DispId numbers are what late-bound callers dispatch on, and VariantBool marshals
		/// each result as a VARIANT_BOOL.
		/// </summary>
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.VariantBool)]
		bool SaveRequest([In,MarshalAs(UnmanagedType.BStr)] string systemTag);

		[DispId(2)]
		[return: MarshalAs(UnmanagedType.VariantBool)]
		bool LockDataSet([In,MarshalAs(UnmanagedType.BStr)] string systemTag);

		[DispId(3)]
		[return: MarshalAs(UnmanagedType.VariantBool)]
		bool UnlockDataSet([In,MarshalAs(UnmanagedType.BStr)] string systemTag);

		[DispId(4)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetXmlSchemaPath();
	}
}

namespace Jigfdt.COMInterop
{
	public interface UCOMIPersist
	{
		void GetClassID(out Guid pClassID);
	}

	/// <summary>
	/// As an IUnknown-based interface, calls bind by declaration order, so members must keep their
	/// vtable positions.
	/// </summary>
	[
		ComImport,
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
		Guid("7FD52380-4E07-101B-AE2D-08002B2EC713"),
		ComVisible(false) // Non existing in TypeLib
	] 
	public interface UCOMIPersistStreamInit : UCOMIPersist 
	{
		// declared again: a COM interface gets no vtable slot for the members it inherits
		new void GetClassID(out Guid pClassID);

		int IsDirty();
		
		void Load(
			[In,MarshalAs(UnmanagedType.Interface)]  UCOMIStream pstm);
		
		/// <summary>
		/// fClearDirty is marshaled as a four-byte Win32 BOOL, not a VARIANT_BOOL.
		/// </summary>
		void Save(
			[In, MarshalAs(UnmanagedType.Interface)]  UCOMIStream pstm, 
			[In, MarshalAs(UnmanagedType.Bool)]       bool fClearDirty);
		
		void GetSizeMax(
			out long pcbSize);
		
		void InitNew();
	}
}
