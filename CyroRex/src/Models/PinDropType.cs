/*
 * Names a pin type, whether it is a task, and a graphic name.
 */
using System;
using Xamarin.Forms;

namespace CyroRex.Models
{
    public class PinDropType
    {
        public string Type { get; set; }
        public bool IsTask { get; set; }
        public string Graphic { get; set; }
    }
}
