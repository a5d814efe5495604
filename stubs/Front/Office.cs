// Stand-in of the POS front (see Program.cs): changes made in the office set-up (iikoOffice) that
// the front reads after its reference books are refreshed. A payment type or a discount type can be
// turned off and on by name; the catalogue (Catalog.cs) hands it out as disabled or inactive.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Front
{
    public sealed partial class FrontHost
    {
        /// <summary>Names of the payment and discount types turned off.</summary>
        private readonly HashSet<string> disabledTypes = new HashSet<string>(StringComparer.Ordinal);

        private PaymentType Office(PaymentType type) { lock (disabledTypes) return disabledTypes.Contains(type.Name) ? type with { IsEnabled = false } : type; }
        private DiscountType Office(DiscountType type) { lock (disabledTypes) return disabledTypes.Contains(type.Name) ? type with { IsActive = false } : type; }

        [Command("office", "disable|enable <type name>  turn a payment type or a discount type off or on in the office set-up")]
        private void OfficeSetup(string rest)
        {
            int space = rest.IndexOf(' ');
            string verb = space < 0 ? rest : rest.Substring(0, space), name = space < 0 ? "" : rest.Substring(space + 1).Trim();
            if (!PaymentTypes.Any(t => t.Name == name) && !DiscountTypes.Any(t => t.Name == name))
                throw new ArgumentException("no payment or discount type " + name);
            lock (disabledTypes)
            {
                if (verb == "disable") disabledTypes.Add(name);
                else if (verb == "enable") disabledTypes.Remove(name);
                else throw new ArgumentException("usage: office disable|enable <type name>");
            }
            Print("  " + name + ": " + (disabledTypes.Contains(name) ? "off" : "on"));
        }
    }
}
