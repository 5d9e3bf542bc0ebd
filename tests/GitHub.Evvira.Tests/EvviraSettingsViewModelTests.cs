/*
 * Checks that Refresh copies values from the settings into the view model and raises
 * PropertyChanged only for values that differ from those it holds. The first call reports the
 * three set-up values in this order. Members left unset return Moq defaults and raise nothing, and
 * the second call reports nothing at all.
 */
using System.Collections.Generic;
using Moq;
using Xunit;

namespace GitHub.Evvira.Tests
{
    public class EvviraSettingsViewModelTests
    {
        [Fact]
        public void RefreshRaisesAChangeOnlyForValuesThatChanged()
        {
            var settings = new Mock<IEvviraSettings>();
            settings.SetupGet(s => s.IsGloballyEnabled).Returns(true);
            settings.SetupGet(s => s.FormatSuggestion).Returns(FormatOption.Selection);
            settings.SetupGet(s => s.SignInWithDeviceFlow).Returns(true);
            var viewModel = new EvviraSettingsViewModel();
            var changed = new List<string>();
            viewModel.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            viewModel.Refresh(settings.Object);
            viewModel.Refresh(settings.Object);

            Assert.Equal(new[] { nameof(viewModel.IsGloballyEnabled), nameof(viewModel.FormatSuggestion), nameof(viewModel.SignInWithDeviceFlow) }, changed);
            Assert.True(viewModel.IsGloballyEnabled);
            Assert.Equal(FormatOption.Selection, viewModel.FormatSuggestion);
        }
    }
}
