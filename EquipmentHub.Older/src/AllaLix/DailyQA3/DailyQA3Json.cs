/*
 * Plain data classes that hold the request and response payloads for the daily QA templates; they
 * carry no logic. JsonResponse lists the available Template entries with an error code, and
 * PerfomResponse lists TemplateObject records, each pairing measured beam values with a nested
 * Limits object (Baseline, Action and Warning threshold sets) and an optional Proton block. Most
 * numbers are nullable doubles, so a missing or null value stays null rather than turning into
 * zero.
 */
using System;
using System.Collections.Generic;

namespace AllaLix.DailyQA3
{
    /// <summary>
    /// Carries the template list and an error code side by side; nothing here checks that one is
    /// empty when the other is set.
    /// </summary>
    class JsonResponse
    {
        public List<Template> templates { get; set; }
        public string errorCode{ get; set; }
    }
    /// <summary>
    /// Declared public, unlike its internal siblings, so it can be used from outside this assembly.
    /// </summary>
    public class Template
    {
        public string energyType { get; set; }
        public double energyValue { get; set; }
        public string templateKey { get; set; }
        public string label { get; set; }
    }

    class PerfomResponse
    {
        public List<TemplateObject> templateObjects { get; set; } 
        public string errorCode{ get; set; }
    }

    /// <summary>
    /// Groups three threshold sets for one measurement record; any of the three may be null.
    /// </summary>
    class Limits
    {
        public Baseline baseline { get; set; }
        public Action action { get; set; }
        public Warning warning { get; set; }

    }

    /// <summary>
    /// Baseline uses separate x and y size and shift values, while Action and Warning use a single
    /// fieldsize and fieldshift, so values cannot be copied between them field for field.
    /// </summary>
    class Baseline
    {
        public double? dose { get; set; } 
        public double? flatness { get; set; } 
        public double? symmetry_axial { get; set; } 
        public double? symmetry_trans { get; set; } 
        public double? xenergy { get; set; } 
        public double? xsize { get; set; } 
        public double? xshift { get; set; } 
        public double? ysize { get; set; } 
        public double? yshift { get; set; } 
        /// <summary>
        /// The only non-numeric baseline value; it is kept as free text and not interpreted here.
        /// </summary>
        public string baselineMode { get; set; } 
    
    }
    class Action
    {
        public double? dose { get; set; } 
        public double? flatness { get; set; } 
        public double? symmetry_axial { get; set; } 
        public double? symmetry_trans { get; set; } 
        public double? xenergy { get; set; } 
        public double? fieldsize { get; set; } 
        public double? fieldshift { get; set; } 

    }
    class Warning
    {
        public double? dose { get; set; } 
        public double? flatness { get; set; } 
        public double? symmetry_axial { get; set; } 
        public double? symmetry_trans { get; set; } 
        public double? xenergy { get; set; } 
        public double? fieldsize { get; set; } 
        public double? fieldshift { get; set; } 
    }

    /// <summary>
    /// Sixteen independent nullable values, none of them required.
    /// </summary>
    class Proton
    {
        public double? cax { get; set; } 
        public double? ebr { get; set; } 
        public double? etl { get; set; } 
        public double? ebl { get; set; } 
        public double? r1 { get; set; } 
        public double? r2 { get; set; } 
        public double? r3 { get; set; } 
        public double? l1 { get; set; } 
        public double? l2 { get; set; } 
        public double? l3 { get; set; } 
        public double? t1 { get; set; } 
        public double? t2 { get; set; } 
        public double? t3 { get; set; } 
        public double? b1 { get; set; } 
        public double? b2 { get; set; } 
        public double? b3 { get; set; } 
        
    }

    /// <summary>
    /// One measured record: beam output and profile values, room conditions, beam identity and
    /// setup, plus its limits and optional proton values.
    /// </summary>
    class TemplateObject
    {
        public double? dose { get;set;}
        public double? symmetry_axial{get;set;}
        public double? symmetry_trans{get;set;}
        public double? flatness{get;set;}
        public double? xenergy {get;set;}
        public double? eenergy { get; set; }
        public double? xsize {get;set;}
        public double? xshift {get;set;}
        public double? ysize {get;set;}
        public double? yshift {get;set;}
        public double? temperature { get; set; } 
        public double? pressure { get; set; }
        public string beam_type { get; set; }
        public double? beam_energy { get; set; }
        public string beam_id { get; set; } 
        public double? ssd {get;set;}
        public double? doserate {get;set;}
        /// <summary>
        /// Held as text here, whereas Action and Warning keep their fieldsize as a double; date is
        /// also left as an unparsed string.
        /// </summary>
        public string fieldsize{get;set;}
        public string date{get;set;}
        public Limits limits { get; set; } 
        public Proton proton { get; set; } 
    }

}
