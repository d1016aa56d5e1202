/*
 * Checks AppSetting without touching the registry. A setting is built with a null argument and its
 * fields are moved off their defaults. Change handlers then record each raised event as text, and
 * the assertions fix which events Reset2Default raises, in what order, and which values it
 * restores or leaves alone. A second test shows that a change event passes the old and new values,
 * that the sender already holds the new value when the event fires, and that assigning the current
 * value raises nothing.
 */
using System.Collections.Generic;
using NSSModel;
using Xunit;

namespace PMPlayerWPF.Tests
{
    /// <summary>
    /// AppSetting's defaults and change events. LoadSetting and SaveSetting use the Windows
    /// registry, so they are not run here.
    /// </summary>
    public class AppSettingTests
    {
        [Fact]
        public void Reset2DefaultRestoresTheDefaultsAndRaisesOnlyRealChanges()
        {
            // These assignments run before any handler subscribes, so they log nothing, and the
            // list captures only what Reset2Default changes.
            var setting = new AppSetting(null);
            setting.AspectRatio = 3;
            setting.AutoRatio = false;
            setting.AutoSave = true;
            setting.m_iFPSConstraint = 10;
            setting.NetworkPairingMode = 2;
            setting.ResolutionIndex = 4;

            var events = new List<string>();
            setting.AspectRatioChanged += (s, oldValue, newValue) => events.Add("AspectRatio " + oldValue + ">" + newValue);
            setting.AutoRatioChanged += (s, oldValue, newValue) => events.Add("AutoRatio " + oldValue + ">" + newValue);
            // AutoSave and MaxConcurrentPresenter log without their values, and neither name is in
            // the expected list, so Reset2Default must raise no event for them here.
            setting.AutoSaveChanged += (s, oldValue, newValue) => events.Add("AutoSave");
            setting.MaxConcurrentPresenterChanged += (s, oldValue, newValue) => events.Add("MaxConcurrentPresenter");
            setting.NetworkPairingModeChanged += (s, oldValue, newValue) => events.Add("NetworkPairingMode " + oldValue + ">" + newValue);
            setting.OverwriteEnableChanged += (s, oldValue, newValue) => events.Add("OverwriteEnable " + oldValue + ">" + newValue);

            AppSetting.Reset2Default(setting);

            // The expected order is fixed: AutoRatio, AspectRatio, OverwriteEnable off and back
            // on, then NetworkPairingMode. OverwriteEnable starts True and ends True, yet two
            // events are expected, so the reset passes it through False on the way.
            Assert.Equal(new[] { "AutoRatio False>True", "AspectRatio 3>0", "OverwriteEnable True>False",
                "OverwriteEnable False>True", "NetworkPairingMode 2>0" }, events);
            Assert.False(setting.AutoSave);
            Assert.True(setting.OverwriteEnable);
            // The reset is expected to move the FPS constraint from 10 to 35 and to leave
            // ResolutionIndex at the 4 set above.
            Assert.Equal(35, setting.m_iFPSConstraint);
            Assert.Equal(2, setting.m_codeSwitch);
            Assert.Equal(4, setting.ResolutionIndex);
        }

        [Fact]
        public void AChangeEventCarriesTheOldAndNewValueAndTheSameValueRaisesNone()
        {
            var setting = new AppSetting(null);
            var seen = new List<string>();
            setting.MaxConcurrentPresenterChanged += (s, oldValue, newValue) =>
                seen.Add(oldValue + ">" + newValue + " now " + ((AppSetting)s).MaxConcurrentPresenter);
            // Assigning 1 must raise nothing, so 1 is already the value here. The move to 4 logs
            // "1>4", and the handler reads 4 through the sender, which shows the property is
            // updated before the event fires.
            setting.MaxConcurrentPresenter = 1;
            setting.MaxConcurrentPresenter = 4;
            Assert.Equal(new[] { "1>4 now 4" }, seen);
        }
    }
}
