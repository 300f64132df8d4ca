using System;

namespace Obrotro.Health.Utilities
{
    /// <summary>
    /// Class to handle bandwidth conversion and view.
    /// </summary>
    public class BandwidthNumber
    {
        private float _bandwidth;
        //A constructor
        public BandwidthNumber(float value)
        {
            _bandwidth = value;
        }

        //Constructor for integer values
        public BandwidthNumber(long value)
        {
            _bandwidth = value;
        }

        //Property to return the bandwidth in bps
        public float Bandwidth
        {
            get { return _bandwidth; }
            set { _bandwidth = value; }
        }

        //Return the formatted bandwidth value as a string
        public override string ToString()
        {
            // Thresholds are decimal, and each comma before the point divides by 1000, e.g.
            // 2500000 prints as "3 Mbps" after rounding.
            if (_bandwidth > 1000000000)
            {
                // Display number in  gbps
                return(String.Format("{0:0,,,} Gbps", _bandwidth));
            }
            else if (_bandwidth > 1000000)
            {
                // Display number in Mbps
                return(String.Format("{0:0,,} Mbps", _bandwidth));
            }
            else if (_bandwidth > 1000)
            {
                // Display number in Kbps
                return(String.Format("{0:0,} Kbps", _bandwidth));  
            }
            else if (_bandwidth >= 0)
            {
                // Display number in B/s
                return (String.Format("{0:0} bps", _bandwidth));
            }
            else
            {
                // Negative values print as "???" rather than a number.
                return "???";
            }
        }
    }
}
