/*
 * Sends raw printer bytes through the Windows spooler and builds two test payloads, a text ticket
 * and a QR ticket. Send opens the printer, wraps one document and one page around a single
 * WritePrinter call, and closes everything in nested finally blocks even when a step throws.
 * TicketTest and QrTest only return byte arrays; the caller passes them to Send.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Weltelor.SyncAgent20 {
  internal static class RawPrinter {
    [DllImport("winspool.drv",EntryPoint="OpenPrinter",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern bool OpenPrinter(string name,out IntPtr handle,IntPtr defaults);
    [DllImport("winspool.drv",EntryPoint="ClosePrinter",SetLastError=true)]
    private static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv",EntryPoint="StartDocPrinter",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern int StartDocPrinter(IntPtr handle,int level,[In] DOC_INFO_1 info);
    [DllImport("winspool.drv",EntryPoint="EndDocPrinter",SetLastError=true)]
    private static extern bool EndDocPrinter(IntPtr handle);
    [DllImport("winspool.drv",EntryPoint="StartPagePrinter",SetLastError=true)]
    private static extern bool StartPagePrinter(IntPtr handle);
    [DllImport("winspool.drv",EntryPoint="EndPagePrinter",SetLastError=true)]
    private static extern bool EndPagePrinter(IntPtr handle);
    [DllImport("winspool.drv",EntryPoint="WritePrinter",SetLastError=true)]
    private static extern bool WritePrinter(IntPtr handle,byte[] bytes,int count,out int written);

    public static void Send(string printer,byte[] payload,string document){
      IntPtr handle;
      if(!OpenPrinter(printer,out handle,IntPtr.Zero))throw new InvalidOperationException("No se pudo abrir la impresora seleccionada.");
      try{
        // The "RAW" data type sends the bytes to the printer without driver rendering; pOutputFile
        // stays null so output goes to the device.
        var info=new DOC_INFO_1{pDocName=document,pDataType="RAW"};
        if(StartDocPrinter(handle,1,info)==0)throw new InvalidOperationException("Winspool rechazó el documento RAW.");
        int written;
        try{
          // A short write counts as failure even when WritePrinter returns true.
          if(!StartPagePrinter(handle)||!WritePrinter(handle,payload,payload.Length,out written)||written!=payload.Length)
            throw new InvalidOperationException("La impresora no aceptó todos los bytes.");
          EndPagePrinter(handle);
        }finally{EndDocPrinter(handle);}
      }finally{ClosePrinter(handle);}
    }

    public static byte[] TicketTest(string connectorId){
      var bytes=new List<byte>();
      bytes.AddRange(new byte[]{27,64,27,97,1});
      // Text is encoded in code page 437. The id is cut to its first 18 characters, so a
      // 37-character id prints 18; a null id throws.
      bytes.AddRange(Encoding.GetEncoding(437).GetBytes("WELTELOR CONNECTOR MINI\r\nPRUEBA DE IMPRESION 58 MM\r\n-------------------------------\r\nID: "+connectorId.Substring(0,Math.Min(18,connectorId.Length))+"\r\nSIN TIMBRADO / SIN PAC\r\n\r\n"));
      bytes.AddRange(new byte[]{27,100,4,29,86,65,0});
      return bytes.ToArray();
    }

    public static byte[] QrTest(string connectorId){
      var data=Encoding.ASCII.GetBytes("WELTELOR-MINI-QR-TEST|"+connectorId);
      // The length field counts the data plus 3 and is stored low byte first: 40 data bytes give
      // 43, so store[3]=43 and store[4]=0.
      int storeLength=data.Length+3;
      var bytes=new List<byte>();
      bytes.AddRange(new byte[]{27,64,27,97,1});
      bytes.AddRange(Encoding.ASCII.GetBytes("PRUEBA QR WELTELOR MINI\r\n"));
      bytes.AddRange(new byte[]{29,40,107,4,0,49,65,50,0,29,40,107,3,0,49,67,5,29,40,107,3,0,49,69,49});
      var store=new byte[]{29,40,107,0,0,49,80,48};
      store[3]=(byte)(storeLength&255);
      store[4]=(byte)(storeLength>>8);
      bytes.AddRange(store);
      bytes.AddRange(data);
      bytes.AddRange(new byte[]{29,40,107,3,0,49,81,48,10,10,10,29,86,65,0});
      return bytes.ToArray();
    }

    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    private class DOC_INFO_1 {
      public string pDocName;
      public string pOutputFile;
      public string pDataType;
    }
  }
}
