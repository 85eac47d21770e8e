// Stand-in for MarcTron.Plugin (AdMob ads; not served): reaches no ad network. Loading an ad
// raises its Loaded event on the main thread; showing it plays it to the end at once: a rewarded
// ad earns its reward, then closes; an interstitial makes its impression, then closes.
using System;
using MarcTron.Plugin.Extra;
using MarcTron.Plugin.Interfaces;
using Xamarin.Forms;

namespace MarcTron.Plugin
{
    public static class CrossMTAdmob
    {
        public static IMTAdmob Current { get; } = new MTAdmob();
    }

    class MTAdmob : IMTAdmob
    {
        public bool ComplyWithFamilyPolicies { get; set; }

        public event EventHandler OnInterstitialLoaded;
        /// <summary>
        /// No failure event is ever raised in this stub, while MarcTron raises them when an ad
        /// fails to load or show.
        /// </summary>
        public event EventHandler OnInterstitialFailedToLoad;
        public event EventHandler OnInterstitialFailedToShow;
        public event EventHandler OnInterstitialImpression;
        public event EventHandler OnInterstitialClosed;
        public event EventHandler OnRewardedLoaded;
        public event EventHandler OnRewardedClosed;
        public event EventHandler OnRewardedFailedToLoad;
        public event EventHandler OnRewardedFailedToShow;
        public event EventHandler<RewardEventArgs> OnUserEarnedReward;

        static void OnMainThread(Action action) => Device.BeginInvokeOnMainThread(action);

        public void LoadInterstitial(string adUnitId) => OnMainThread(() => OnInterstitialLoaded?.Invoke(this, EventArgs.Empty));

        public void ShowInterstitial()
        {
            Console.WriteLine("ad: interstitial shown");
            OnMainThread(() => OnInterstitialImpression?.Invoke(this, EventArgs.Empty));
            OnMainThread(() => OnInterstitialClosed?.Invoke(this, EventArgs.Empty));
        }

        public void LoadRewardedInterstitial(string adUnitId, object options) => OnMainThread(() => OnRewardedLoaded?.Invoke(this, EventArgs.Empty));

        public void ShowRewardedInterstitial()
        {
            Console.WriteLine("ad: rewarded interstitial shown");
            // The reward is always "reward", 1 here, while a real rewarded ad gives the type and
            // amount set for its ad unit.
            OnMainThread(() => OnUserEarnedReward?.Invoke(this, new RewardEventArgs("reward", 1)));
            OnMainThread(() => OnRewardedClosed?.Invoke(this, EventArgs.Empty));
        }

        public string GetAdContentRatingString() => ComplyWithFamilyPolicies ? "G" : string.Empty;
    }
}

namespace MarcTron.Plugin.Interfaces
{
    public interface IMTAdmob
    {
        bool ComplyWithFamilyPolicies { get; set; }
        event EventHandler OnInterstitialLoaded;
        event EventHandler OnInterstitialFailedToLoad;
        event EventHandler OnInterstitialFailedToShow;
        event EventHandler OnInterstitialImpression;
        event EventHandler OnInterstitialClosed;
        event EventHandler OnRewardedLoaded;
        event EventHandler OnRewardedClosed;
        event EventHandler OnRewardedFailedToLoad;
        event EventHandler OnRewardedFailedToShow;
        event EventHandler<RewardEventArgs> OnUserEarnedReward;
        void LoadInterstitial(string adUnitId);
        void ShowInterstitial();
        void LoadRewardedInterstitial(string adUnitId, object options);
        void ShowRewardedInterstitial();
        string GetAdContentRatingString();
    }
}

namespace MarcTron.Plugin.Extra
{
    public class RewardEventArgs : EventArgs
    {
        public RewardEventArgs(string rewardType, int rewardAmount)
        {
            RewardType = rewardType;
            RewardAmount = rewardAmount;
        }

        public string RewardType { get; }
        public int RewardAmount { get; }
    }
}
