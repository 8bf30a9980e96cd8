/*
 * Resolves the account-service base URL: a non-blank environment variable wins on each read, else
 * the value from a streaming-assets JSON file, or a default when that file is absent, is cached in
 * _configured.
 */
using System; using System.IO; using UnityEngine;
namespace SelroFen.Auth {
 public static class AccountEndpoint {
  public const string EnvironmentKey="FERALIS_AUTH_BASE_URL";
  private const string DefaultBaseUrl="https://api.game-accounts.example";
  [Serializable] private sealed class Settings { public string authBaseUrl=string.Empty; }
  private static string _configured;
  public static string BaseUrl { get {
    string value=Environment.GetEnvironmentVariable(EnvironmentKey);
    if(string.IsNullOrWhiteSpace(value)) {
     if(_configured==null) {
      string path=Path.Combine(Application.streamingAssetsPath,"config","account-service.json");
      _configured=File.Exists(path)?JsonUtility.FromJson<Settings>(File.ReadAllText(path))?.authBaseUrl:DefaultBaseUrl;
     }
     value=_configured;
    }
    Uri parsed;
    // Only absolute http or https URLs with no user info, query or fragment pass; any other value
    // throws.
    if(!Uri.TryCreate(value,UriKind.Absolute,out parsed)||
     (parsed.Scheme!=Uri.UriSchemeHttp&&parsed.Scheme!=Uri.UriSchemeHttps)||
     !string.IsNullOrEmpty(parsed.UserInfo)||!string.IsNullOrEmpty(parsed.Query)||!string.IsNullOrEmpty(parsed.Fragment))
     throw new InvalidDataException("Invalid account-service URL.");
    return value.TrimEnd('/'); } }
 }
}
