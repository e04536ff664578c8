/*
 * Adds network details from an exception's inner chain to the generic failure description: the
 * HTTP status, a socket, Win32 or HTTP error code, and the given source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

public static class NetworkFailure
{
    public static FailureDetails Describe(Exception error,string component,string stage,string? source=null)
    {
        var described=Failures.Describe(error,component,stage,source:source);
        var chain=new List<Exception>();
        // Walks at most 8 exceptions, outermost first, so FirstOrDefault picks the outermost one
        // of each type.
        for(Exception? current=error;current is not null&&chain.Count<8;current=current.InnerException)chain.Add(current);
        var http=chain.OfType<HttpRequestException>().FirstOrDefault();
        var socket=chain.OfType<SocketException>().FirstOrDefault();
        var win32=chain.OfType<Win32Exception>().FirstOrDefault();
        return described with
        {
            HttpStatus=(int?)http?.StatusCode??described.HttpStatus,
            SourceId=source??described.SourceId,
            NativeCode=socket?.SocketErrorCode.ToString()
                ??(win32 is not null?"Win32_"+win32.NativeErrorCode.ToString():http?.HttpRequestError.ToString())
                ??described.NativeCode
        };
    }
}
