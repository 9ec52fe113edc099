/*
 * Holds a firmware version with its release date, designator and description as plain settable
 * properties.
 */
using System;
using Cyreza.EllaNor;

namespace ZenraTo
{
    public class FwInfo
    {
        public Version24 Version { get; set; }
        public DateTime ReleaseDate { get; set; }
        public string Designator { get; set; }
        public string Description { get; set; }
    }
}
