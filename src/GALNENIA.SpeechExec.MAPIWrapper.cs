/// <summary>
/// Entry point that reports success for every call and does nothing else.
/// </summary>
internal class Module
{
    //
    // PUBLIC functions
    //

    public static unsafe int DllMain(void* hModule, uint ul_reason_for_call, void* lpReserved)
    {
        return 1;
    }
}
