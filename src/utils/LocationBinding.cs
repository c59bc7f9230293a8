/*
 * Wraps a Location for display with a flag image path; selected compares the location with the one
 * ConfigUtil reports as chosen, and assignments to it are ignored.
 */
using System;
using WpfApp.model;

namespace WpfApp.utils
{
    class LocationBinding
    {
        public LocationBinding(Location location)
        {
            this.name = location.name;
            this.location = location.location;
            this.img = FlagUtil.getFlagPath(location.country);
  

        }
        public bool selected { 
            get {
                return this.location.Equals(ConfigUtil.getLoctionSelected());
            } 
            set { }
        }
        public string name { get; set; }
        public string location { get; set; }
        public string img { get; set; }


    }


}
