namespace GALREVAN.Authentication.Zalo
{
  public class ZaloConfiguration
  {
    public string SecretKey { get; set; }
    public string AppId { get; set; }
    public string State { get; set; } = "CALRANO";
  }
}
