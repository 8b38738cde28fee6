/*
 * Carries the fields of a user-update request and applies the same annotation rules as user
 * creation, so only UserName must be supplied.
 */
using System.ComponentModel.DataAnnotations;

namespace AlertViewerApi.Models
{
    public class UpdateUserBindingModel
    {

        [Required]
        [Display(Name = "Username")]
        public string UserName { get; set; }

        [Display(Name = "Email")]
        public string Email { get; set; }

        [Display(Name = "OUAssignment")]
        public string OUAssignment { get; set; }

        [Display(Name = "First Name")]
        public string FirstName { get; set; }
        [Display(Name = "Last Name")]
        public string LastName { get; set; }
        [Display(Name = "Phone")]
        public string Phone { get; set; }
        [Display(Name = "Position")]
        public string Position { get; set; }
        [Display(Name = "GoAML_reporting_user_code")]
        public string GoAML_reporting_user_code { get; set; }

        /// <summary>
        /// A null password passes StringLength, so an update may omit it. A password that is given
        /// must be 6 to 100 characters long, or the formatted length message is returned.
        /// </summary>
        [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public string Password { get; set; }

        /// <summary>
        /// Must match Password exactly, or the mismatch message is reported. Leaving both null
        /// satisfies the comparison.
        /// </summary>
        [DataType(DataType.Password)]
        [Display(Name = "Confirm password")]
        [Compare("Password", ErrorMessage = "The password and confirmation password do not match.")]
        public string ConfirmPassword { get; set; }
    }
}
