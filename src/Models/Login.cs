/*
 * Holds two nullable strings, usuario and password, without any validation.
 */
namespace DraleTo.Models
{
  public class Login
  {
    public string? usuario { get; set; }
    public string? password { get; set; }
  }
}
