using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

/// <summary>
/// Web client of the sign-in service: SetService sets the service address and key,
/// PostLoginAsync posts a login with that key and returns the reply text.
/// </summary>
internal sealed class SignInClient
{
	private readonly HttpClient client = new HttpClient();
	private string key;

	public void SetService(string address, string value)
	{
		client.BaseAddress = new Uri(address);
		key = value;
	}

	public async Task<string> PostLoginAsync(string path, string login)
	{
		FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>
		{
			{ "key", key },
			{ "login", login }
		});
		HttpResponseMessage response = await client.PostAsync(path, content);
		return await response.Content.ReadAsStringAsync();
	}
}
