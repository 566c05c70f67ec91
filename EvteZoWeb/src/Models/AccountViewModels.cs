/*
 * Form models for sign-in, two-factor login, recovery codes, the account page, password reset and
 * club self-registration. Data annotations define the required fields, e-mail format and lengths,
 * and the German messages shown to the user. The password minimum of 8 matches Identity's
 * RequiredLength in Program. Display-only values are marked ValidateNever so that posting the form
 * does not fail on them.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace EvteZo.Web.Models.Account;

public class LoginViewModel
{
    /// <summary>
    /// The e-mail is the user name, because every account is created with UserName equal to its
    /// e-mail.
    /// </summary>
    [Required(ErrorMessage = "Bitte die E-Mail angeben."), EmailAddress, Display(Name = "E-Mail")]
    public string Email { get; set; } = string.Empty;

    [Required(ErrorMessage = "Bitte das Passwort angeben."), DataType(DataType.Password), Display(Name = "Passwort")]
    public string Password { get; set; } = string.Empty;

    [Display(Name = "Angemeldet bleiben")]
    public bool RememberMe { get; set; }

    public string? ReturnUrl { get; set; }
}

public class LoginTwoFactorViewModel
{
    [Required(ErrorMessage = "Bitte den Code aus der App eingeben."), Display(Name = "Code aus der Authenticator-App")]
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Carried over from the password step so the second step keeps the user's choice.
    /// </summary>
    public bool RememberMe { get; set; }

    /// <summary>
    /// Lets this browser skip the app code on later sign-ins.
    /// </summary>
    [Display(Name = "Diesem Gerät vertrauen")]
    public bool RememberMachine { get; set; }

    public string? ReturnUrl { get; set; }
}

public class LoginRecoveryCodeViewModel
{
    [Required(ErrorMessage = "Bitte einen Wiederherstellungscode eingeben."), Display(Name = "Wiederherstellungscode")]
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Carried over from the password step, the same as on the code form.
    /// </summary>
    public bool RememberMe { get; set; }

    public string? ReturnUrl { get; set; }
}

/// <summary>The «Mein Konto» page: profile form and two-factor setup.</summary>
public class MyAccountViewModel
{
    public ProfileViewModel Profile { get; set; } = new();
    public TwoFactorViewModel TwoFactor { get; set; } = new();
}

public class ProfileViewModel
{
    [Required(ErrorMessage = "Bitte einen Namen angeben."), StringLength(256), Display(Name = "Name")]
    public string DisplayName { get; set; } = string.Empty;

    [Required(ErrorMessage = "Bitte eine E-Mail angeben."), EmailAddress, StringLength(256), Display(Name = "E-Mail (Login)")]
    public string Email { get; set; } = string.Empty;
}

public class TwoFactorViewModel
{
    public bool IsEnabled { get; set; }

    /// <summary>The secret in groups of four, for typing into the app.</summary>
    [ValidateNever]
    public string SharedKey { get; set; } = string.Empty;

    [ValidateNever]
    public string QrDataUri { get; set; } = string.Empty;

    /// <summary>
    /// Only displayed; it tells the user how many recovery codes remain.
    /// </summary>
    public int RecoveryCodesLeft { get; set; }

    /// <summary>
    /// Nullable on the type, but Required still rejects a post without a code.
    /// </summary>
    [Required(ErrorMessage = "Bitte den Code aus der App eingeben."), Display(Name = "Code aus der App")]
    public string? Code { get; set; }
}

public class ForgotPasswordViewModel
{
    [Required(ErrorMessage = "Bitte die E-Mail angeben."), EmailAddress, Display(Name = "E-Mail")]
    public string Email { get; set; } = string.Empty;
}

public class ResetPasswordViewModel
{
    [Required, EmailAddress, Display(Name = "E-Mail")]
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// The reset token comes along with the form and must be present.
    /// </summary>
    [Required]
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// The minimum of 8 matches Identity's RequiredLength, so Identity rejects no shorter password
    /// that passes here.
    /// </summary>
    [Required(ErrorMessage = "Bitte ein neues Passwort angeben."), DataType(DataType.Password),
     StringLength(100, MinimumLength = 8, ErrorMessage = "Mindestens 8 Zeichen."), Display(Name = "Neues Passwort")]
    public string Password { get; set; } = string.Empty;
}

/// <summary>Self-registration of a club: name, info e-mail (also the login) and password.</summary>
public class RegisterViewModel
{
    /// <summary>
    /// Up to 200 characters, while the slug derived from the name is cut to 90 before any suffix.
    /// </summary>
    [Required(ErrorMessage = "Bitte den Vereinsnamen angeben."), StringLength(200), Display(Name = "Vereinsname")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// SelfRegisterAsync uses this address as the club's info e-mail, user name and login.
    /// </summary>
    [Required(ErrorMessage = "Bitte eine Info-E-Mail angeben."), EmailAddress, StringLength(256), Display(Name = "Info-E-Mail (Login)")]
    public string InfoEmail { get; set; } = string.Empty;

    [Required(ErrorMessage = "Bitte ein Passwort angeben."), DataType(DataType.Password),
     StringLength(100, MinimumLength = 8, ErrorMessage = "Mindestens 8 Zeichen."), Display(Name = "Passwort")]
    public string Password { get; set; } = string.Empty;
}
