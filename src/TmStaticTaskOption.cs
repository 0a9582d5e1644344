/*
 * Describes one task option by XPath, default value, bit value and type fields. It collects the
 * TmSubTaskOptions rows that point to it, each of which holds a long OptionId.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public class TmStaticTaskOption
    {
    
    public TmStaticTaskOption()
        {
            this.TmSubTaskOptions = new HashSet<TmSubTaskOptions>();
        }


        public long OptionId { get; set; }

        public string Xpath { get; set; }

        public string DefVal { get; set; }

        public int BitVal { get; set; }

        public int FlagType { get; set; }

        public int Type { get; set; }

        public int IsList { get; set; }

        public virtual ICollection<TmSubTaskOptions> TmSubTaskOptions { get; set; }
    }
}
