/*
 * Declares the shell-link COM interface for managed calls. Each getter fills a caller-supplied
 * UTF-16 buffer up to a given capacity, and each setter takes a string marshalled as UTF-16.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AlreNor{
[ComImport,Guid("00021401-0000-0000-C000-000000000046")] class ShellLinkObject{}
/// <summary>
/// ComImport interfaces are called through the vtable by position, so these methods must stay in
/// exactly this order; adding, removing or reordering one breaks every later call.
/// </summary>
[ComImport,Guid("000214F9-0000-0000-C000-000000000046"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellLinkW{
 /// <summary>
 /// Getters write into the StringBuilder, whose capacity must be at least n characters.
 /// </summary>
 void GetPath([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder p,int n,IntPtr data,uint flags);void GetIDList(out IntPtr id);void SetIDList(IntPtr id);
 void GetDescription([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder p,int n);void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string s);
 void GetWorkingDirectory([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder p,int n);void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string s);
 void GetArguments([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder p,int n);void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string s);
 void GetHotkey(out short key);void SetHotkey(short key);void GetShowCmd(out int show);void SetShowCmd(int show);
 void GetIconLocation([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder p,int n,out int i);void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string p,int i);
 void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string p,uint reserved);void Resolve(IntPtr h,uint flags);void SetPath([MarshalAs(UnmanagedType.LPWStr)] string p);
}
}
