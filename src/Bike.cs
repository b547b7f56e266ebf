/*
 * Holds the bike data that ApiService deserializes from the sync-init JSON with Newtonsoft:
 * descriptive fields, a fixed list of point variable names, the point values, per-size geometry
 * and solver settings. Geometry exposes a chosen subset of its arrays under syn_-prefixed names
 * through ToDict, and GetVarNames and GetNumberSizes build on that dictionary and on the reach
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelteRa
{
    // Data returned from the API's sync-init endpoint for a bike
    public class Bike
    {
        public string brand;
        public string modelName;
        public string modelYear;
        public string version;
        public string author;
        public string company;
        public int database;
        /// <summary>
        /// The 32 names run point by point, with each point's x name followed by its y name, so
        /// syn_p3_y sits at index 7.
        /// </summary>
        public string[] pointNames =
        {
            "syn_p0_x","syn_p0_y","syn_p1_x","syn_p1_y","syn_p2_x","syn_p2_y","syn_p3_x","syn_p3_y","syn_p4_x","syn_p4_y",
            "syn_p5_x","syn_p5_y","syn_p6_x","syn_p6_y","syn_p7_x","syn_p7_y","syn_p8_x","syn_p8_y","syn_p9_x","syn_p9_y",
            "syn_p10_x","syn_p10_y","syn_p11_x","syn_p11_y","syn_p12_x","syn_p12_y","syn_p13_x","syn_p13_y","syn_p14_x","syn_p14_y",
            "syn_p15_x","syn_p15_y"
        };   // x/y of the 16 linkage points
        /// <summary>
        /// Newtonsoft fills this from a nested JSON array, so it stays null when the response has
        /// no points.
        /// </summary>
        public float[,] points;
        public Geometry geometry;
        public SolverInfo solverInfo;
    }

    // solverInfo: linkage type and attachment settings of the bike
    public class SolverInfo
    {
        public int linkageType;
        public int sliderRef;
        public int usesIdler;
        public int usesBrakeArm;
        public int bbAttachedTo;
        public int wheelAttachedTo;
        public int shock1AttachedTo;
        public int shock2AttachedTo;
        public int link4AttachedTo;
        public int link5AttachedTo;
        public int idlerAttachedTo;
        public int brakeAttachedTo;
    }

    // geometry: per-geometry-size arrays
    public class Geometry
    {
        public string[] name;
        public float[] reach;
        public float[] hta;
        public float[] htl;
        public float[] forkLength;
        public float[] offset;
        public float[] lowerHeadset;
        public float[] trail;
        public float[] htt;
        public float[] stack;
        public float[] fc;
        public float[] rc;
        public float[] cs;
        public float[] wheelbase;
        public float[] sta_eff;
        public float[] sta_act;
        public float[] stl;
        public float[] nsh;
        public float[] insertion;
        public float[] bbDrop;
        public float[] bbHeight;
        public float[] bbOffset;
        public float[] upperHeadset;
        public float[] stemLength;
        public float[] stemSpacers;
        public float[] stemStack;
        public float[] barHeight;
        public float[] seatedFit;
        public float[] riderHeight;
        public float[] riderWeight;
        public float[] cogX;
        public float[] cogY;

        // Helper to get a dictionary of all geometry variables
        public Dictionary<string, float[]> ToDict()
        {
            // Builds a new dictionary on every call, with 21 entries. Each value is the field's
            // own array, not a copy, and a field missing from the JSON appears here as null.
            // Fields such as name, trail, stack, wheelbase and bbHeight have no entry.
            return new Dictionary<string, float[]>
            {
                { "syn_reach", reach }, { "syn_hta", hta }, { "syn_htl", htl },
                { "syn_forkLength", forkLength }, { "syn_offset", offset },
                { "syn_lowerHeadset", lowerHeadset },
                { "syn_sta_eff", sta_eff }, { "syn_sta_act", sta_act }, { "syn_stl", stl },
                { "syn_nsh", nsh }, { "syn_insertion", insertion }, { "syn_cs", cs },
                { "syn_bbDrop", bbDrop }, { "syn_bbOffset", bbOffset },
                { "syn_upperHeadset", upperHeadset }, { "syn_stemLength", stemLength },
                { "syn_stemSpacers", stemSpacers }, { "syn_stemStack", stemStack },
                { "syn_barHeight", barHeight },
                { "syn_cogX", cogX }, { "syn_cogY", cogY }
            };
        }

        // Array of all geometry variable names
        public string[] GetVarNames()
        {
            // The names come from ToDict, so a field added there also appears here.
            return ToDict().Keys.ToArray();
        }

        // How many sizes
        public int GetNumberSizes()
        {
            // The size count comes from reach alone; if reach is null, this call throws a
            // NullReferenceException.
            return reach.Length;
        }
    }
}
