/*
 * Sorts 12B2 status codes into pending, success and control. Any other code counts as an error,
 * and KeyAlreadyPresent is also treated as an error.
 */
namespace GarlaVia.Mobile
{

  public static class Device12B2CodeExtensions
  {
    public static bool IsPending(this Device12B2Code code) => code == Device12B2Code.Pending;
    public static bool IsSuccess(this Device12B2Code code) => code == Device12B2Code.WriteSucceded || code == Device12B2Code.CommunicationSucceded;
    public static bool IsControl(this Device12B2Code code) => code == Device12B2Code.ConfigurationRequestCommand || code == Device12B2Code.ReadCompleted;
    public static bool IsError(this Device12B2Code code) => (!code.IsPending() && !code.IsSuccess() && !code.IsControl()) || code == Device12B2Code.KeyAlreadyPresent;
  }
}
