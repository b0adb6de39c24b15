/*
 * Plain data classes with public get/set properties that describe a code library: a version and
 * scope, three string lookup maps, two rule lists each pairing a pattern with an engine, and an
 * array of code entries. The classes hold no logic; any property never assigned stays null.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using MelviRo.Maxxforce.Renrimex;
namespace MelviRo.Maxxforce
{
    sealed class LibraryRule{public string Pattern{get;set;}public string Engine{get;set;}}
    /// <summary>
    /// Bytes is an int array rather than byte[]; Sources and Bytes stay null when unassigned, so
    /// readers must check before iterating.
    /// </summary>
    sealed class LibraryCode{public string Code{get;set;}public string Engine{get;set;}public string Application{get;set;}public string Module{get;set;}public string V411{get;set;}public string Status{get;set;}public string[] Sources{get;set;}public int[] Bytes{get;set;}public string Layout{get;set;}public string Note{get;set;}}
    sealed class CodeLibraryData{public string Version{get;set;}public string Scope{get;set;}public Dictionary<string,string> Sources{get;set;}public Dictionary<string,string> Engines{get;set;}public Dictionary<string,string> EngineModules{get;set;}public LibraryRule[] J1939Rules{get;set;}public LibraryRule[] J1708Rules{get;set;}public LibraryCode[] Codes{get;set;}}
}
