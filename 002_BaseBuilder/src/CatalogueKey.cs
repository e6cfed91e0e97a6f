/*
 * Orders catalogue entries by comparing fields in a fixed priority: section, family rank, family
 * name, variant, label, then id. The first field that differs decides the order.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace BaseBuilder
{
    /// <summary>
    /// Simple struct for the sorting process of the Catalogue
    /// </summary>
    internal readonly record struct CatalogueKey(
        int Section,
        int FamilyRank,
        string Family,
        int Variant,
        string Label,
        string Id
    ) : IComparable<CatalogueKey>
    {
        public int CompareTo(CatalogueKey other)
        {
            int c;

            c = Section.CompareTo(other.Section);
            if (c != 0) return c;

            c = FamilyRank.CompareTo(other.FamilyRank);
            if (c != 0) return c;

            // Case is ignored here, so "abc" and "ABC" tie and fall through to Variant.
            c = StringComparer.OrdinalIgnoreCase.Compare(Family, other.Family);
            if (c != 0) return c;

            c = Variant.CompareTo(other.Variant);
            if (c != 0) return c;

            // Label also ignores case, so a case-only difference in labels is settled by Id's
            // ordinal, case-sensitive comparison.
            c = StringComparer.OrdinalIgnoreCase.Compare(Label, other.Label);
            if (c != 0) return c;

            // Final tiebreaker
            return StringComparer.Ordinal.Compare(Id, other.Id);
        }
    }
}
