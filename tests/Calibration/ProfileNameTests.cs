/*
 * Checks which characters a profile name may hold, its length limit, and how the created name
 * joins the trimmed name to the lens.
 */
namespace Tobii.EyeX.Configuration.Tests.Calibration
{
    using Tobii.EyeX.Configuration.Calibration;
    using Tobii.EyeX.Configuration.Extensions;
    using Xunit;

    /// <summary>
    /// The profile name that the new-profile screen accepts, and the name the profile is created
    /// under.
    /// </summary>
    public class ProfileNameTests
    {
        /// <summary>
        /// Validation returns the offending characters in the order they appear, so an empty result
        /// means valid. An empty name passes here.
        /// </summary>
        [Theory]
        [InlineData("Anna (home)-2", "")]
        [InlineData("Anna_B.", "_.")]
        [InlineData("", "")]
        public void A_name_is_valid_with_letters_digits_spaces_brackets_and_dashes_only(string name, string expectedInvalidCharacters)
        {
            Assert.Equal(expectedInvalidCharacters, CalibrationProfileConfigurationUtils.ValidateUserProfileName(name));
        }

        [Fact]
        public void A_name_longer_than_255_characters_is_invalid()
        {
            // 256 characters is one past the limit.
            Assert.NotEmpty(CalibrationProfileConfigurationUtils.ValidateUserProfileName(new string('a', 256)));
        }

        /// <summary>
        /// No lens adds nothing, and other lenses add a dash and their text. A blank name gives an
        /// empty result even with a lens.
        /// </summary>
        [Theory]
        [InlineData("  Anna ", CorrectiveLens.None, "Anna")]
        [InlineData("Anna", CorrectiveLens.Glasses, "Anna-Glasses")]
        [InlineData("Anna", CorrectiveLens.ContactLenses, "Anna-Contact lenses")]
        [InlineData("   ", CorrectiveLens.Glasses, "")]
        public void The_profile_is_created_under_the_trimmed_name_and_the_lens(string name, CorrectiveLens lens, string expected)
        {
            Assert.Equal(expected, CalibrationProfileConfigurationUtils.CreateProfileName(name, lens));
        }
    }
}
