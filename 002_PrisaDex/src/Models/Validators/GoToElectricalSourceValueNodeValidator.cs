namespace PrisaDex.Models.Validators
{
    using FluentValidation;
    using PrisaDex.MCSPlatform.Resources;

    /// <summary>
    /// The go to electrical source value node validator.
    /// </summary>
    public sealed class GoToElectricalSourceValueNodeValidator : AbstractValidator<GoToElectricalSourceValueNode>
    {
        #region Constructors & Destructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GoToElectricalSourceValueNodeValidator"/> class.
        /// </summary>
        public GoToElectricalSourceValueNodeValidator()
        {
            // An empty DeviceMetadata counts as no instrument chosen.
            RuleFor(n => n.DeviceMetadata.Count).Must(count => count > 0).WithMessage(McsPlatformResources.Instrument_NotSelected);
            // Runs only with a selected instrument and non-empty metadata, so an empty list
            // reports just the not-selected message, and a null selection is never dereferenced
            // here.
            RuleFor(n => n.SelectedInstrument)
                .Must((selected) => !selected.Invalid)
                .When((GoToElectricalSourceValueNode node) => node.SelectedInstrument != null && node.DeviceMetadata.Count > 0)
                    .WithMessage(McsPlatformResources.Instrument_NotPresent);
        }

        #endregion
    }
}
