/*
 * Declares the delegate and enum types shared across the interpreter. The delegates are callbacks
 * for key input, HTTP text, async reads and writes, HTML responses and iteration closures; the
 * enums cover symbol kinds, class-member visibility and member kinds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace nbasic
{
    public delegate void KeyInput(ConsoleKeyInfo info);
    public delegate void ReceiveFromHttp(string text);
    public enum RefSymbolType
    {
        VAR,
        ARRAY,
        HASH,
        FUNCTION,
        SUB,
        METHOD_F,
        METHOD_S,
        ANONYMOUS_F,
        ANONYMOUS_S,
        CLASS,
        MODULE,
        OBJECT,
        ENUM,
        PARAM_VAR,
        ERROR
    };
    /// <summary>
    /// ip is passed by ref, so a handler can move it. The stacks, symbol tables and refs dictionary
    /// are reference types, so any change a handler makes to them is seen by the caller.
    /// </summary>
    public delegate void NotifyIP(ILDebugger.NotifyMode notify, ref int ip, Stack<int> called, Stack<object> stack, SymbolTable global, List<SymbolTable> local, Dictionary<string, SymbolDef> refs);
    public enum ClassItemVisibility { PUBLIC, FRIEND, PROTECTED, PRIVATE };
    public enum ClassItemType { GET_FIELD, METHOD_S, METHOD_F, GET_PROP, SET_PROP, CONSTRUCTOR };

    public delegate void CallbackAsyncRead(string text);
    public delegate void CallbackAsyncWrite(bool result);
    public delegate string GetHtmlResponse(string route, HttpListenerRequest request);
    public delegate List<string> GetStringList();
    public delegate Dictionary<string, string> GetString2Dictionary();
    public delegate void EachClosure(object o);
    /// <summary>
    /// Unlike EachClosure, this closure also receives the element's index.
    /// </summary>
    public delegate void EachWithIndexClosure(int idx, object o);
}
