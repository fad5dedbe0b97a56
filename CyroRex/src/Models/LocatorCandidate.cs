/*
 * Holds one geocoding result and orders results by score, ascending, so sorting a list puts the
 * lowest score first.
 */
using System;
using Esri.ArcGISRuntime.Geometry;

namespace CyroRex.Models
{
    public class LocatorCandidate : IComparable
    {
        public string Address { get; set; }
        public int Score { get; set; }
        public MapPoint Location { get; set; }

        public string ScoreFormatted
        {
            get
            {
                // A score of exactly 1 is shown as "suggested" instead of a number.
                if (Score == 1)
                {
                    return $"Score: suggested";
                }
                else
                {
                    return $"Score: {Score}";
                }
            }
        }

        /// <summary>
        /// Throws for null or any object that is not a LocatorCandidate; for example scores 80 and
        /// 95 compare as negative.
        /// </summary>
        public int CompareTo(object obj)
        {
            LocatorCandidate c = obj as LocatorCandidate;
            if (c == null)
            {
                throw new ArgumentException("Object is not a LocatorCandidate!!!");
            }
            return Score.CompareTo(c.Score);
        }
    }
}
