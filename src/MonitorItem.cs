/*
 * Holds one display's index, name, position, pixel size and whether it is the primary display.
 */
using System;
using System.Runtime.CompilerServices;

namespace TorleZa
{
    public class MonitorItem
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool IsPrimary { get; set; }
    }
}
