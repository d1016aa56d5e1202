/*
 * Lists where a login code credential came from: none, remembered, or entered by the user.
 */
namespace PMPlayerWPF
{
    internal enum LoginCodeCredentialOrigin
    {
        None,
        Remembered,
        UserEntered
    }
}
