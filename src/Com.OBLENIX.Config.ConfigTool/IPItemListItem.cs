/*
 * Wraps an IPItem so it can be listed under a one-line text label: the constructor copies an
 * item's fields in, ListName formats them, and ToIPItem copies them back out.
 */
using System;
using System.Windows.Forms;

using Com.OBLENIX.Config;

namespace Com.OBLENIX.Config.ConfigTool
{
    public class IPItemListItem : IPItem
    {
        public string ListName
        {
            get
            {
                return "[" + base.Action.ToUpper() + "] [" + base.MaxConn + 
                    "] [" + base.From + "-" + base.To + "]"; 
            }
        }

        public IPItemListItem(IPItem ipItem)
        {
            base.From = ipItem.From;
            base.To = ipItem.To;
            base.MaxConn = ipItem.MaxConn;
            base.Action = ipItem.Action;
            base.MaxConnSpecified = ipItem.MaxConnSpecified;
        }

        public IPItem ToIPItem()
        {
            // Builds a fresh plain IPItem instead of returning this wrapper.
            IPItem result = new IPItem();
            result.Action = base.Action;
            result.From = base.From;
            result.To = base.To;
            result.MaxConnSpecified = base.MaxConnSpecified;
            result.MaxConn = base.MaxConn;

            return result;
        }
    }
}
