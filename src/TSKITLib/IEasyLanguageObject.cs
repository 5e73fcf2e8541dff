using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TSKITLib {
   /// <summary>
   /// Dispatch-only COM interface of the platform's script object; the GUID must match the platform's
   /// registered interface or the cast from the script object fails.
   /// </summary>
   [ComImport, Guid("7CEEB700-D59E-11D3-8394-00C04F7BDF10"), InterfaceType( ComInterfaceType.InterfaceIsIDispatch)]
   public interface IEasyLanguageObject {
      /// <summary>
      /// DispId 22 selects the member at call time, so renumbering breaks it; the indexer is named
      /// DateTime, and omitting nBarsBack reads the current bar.
      /// </summary>
      [IndexerName("DateTime"), DispId(22)]
      double this[[In] int nBarsBack = 0] {
         [DispId(22), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
         get;
      }
      /// <summary>
      /// DispId 27 returns the platform object as a COM interface pointer.
      /// </summary>
      [DispId(27)]
      TradeStationPlatform Platform {
         [return: MarshalAs(UnmanagedType.Interface)][DispId(27), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
         get;
      }
   }
}
