/*
 * Shows a modal processing popup whose text comes from the use case parameter. A parameter that is
 * not a string keeps the previous DisplayText.
 */
using This.Modularity;
using This.ViewModels;

namespace DrameDor.Views
{
    [UseCasePart(UseCaseKeys.GenericProcessing, RegionKeys.ModalPopupRegion, typeof(GenericProcessingView))]
    public class GenericProcessingViewModel : ViewModelBase
    {
        public string DisplayText { get; private set; }

        protected override void OnActivate(UseCasePart part)
        {
            base.OnActivate(part);

            if (part.UseCase.Parameter is string text)
            {
                DisplayText = text;
                RaisePropertyChanged(nameof(DisplayText));
            }
        }
    }
}
