namespace BRIVAZA
{
    /*
     * The warranty values kept in the registry, as Utilities.GetWarrantyDateString reads them.
     */
    public enum WarrantyCategory
    {
        WSD,
        WED,
        CED,
        BOD,
        HSD,
        HED,
        SSD,
        SED,
        LastCheck,
        HPEWS_Status,
        WSD_Check,
        WSD_Source
    }
}
