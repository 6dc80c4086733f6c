// Plain stand-in for the ad service (UnityAdsHelper): no ad network is reached and nothing is shown;
// an ad is always ready, and an ad asked for counts as watched to the end.
public static class UnityAdsHelper
{
    public static bool IsReady(string zoneID)
    {
        return true;
    }

    public static void ShowAd(string zoneID, System.Action handleFinished)
    {
        if (handleFinished != null) handleFinished();
    }
}
