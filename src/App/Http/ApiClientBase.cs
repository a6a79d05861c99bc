namespace App.Http
{
    /// <summary>The base of the add-in's REST clients (ApiClient); it holds nothing of its own.</summary>
    internal abstract class ApiClientBase
    {
    }
}
