/*
 * Sends a GET to the SailPlay purchases/get endpoint with token, store department and order number
 * as query parameters, and deserializes the JSON answer into PurchaseResponceContent.
 */
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.ResponceContent;
using RestSharp;
using RestSharp.Serializers.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clients.SailPlay;

public class PurchaseClient : IPurchaseClient
{
    private readonly RestClient _client;
    private readonly string _token;
    private readonly string _storeDepartmentId;

    public PurchaseClient(string baseAddress, string token, string storeDepartmentId)
    {
        // Lower snake_case maps names such as status_code onto the properties; enums are read from
        // strings like "ok", and the converter also accepts numbers, so status_code 409 reads as
        // TransactionDuplicateSailPlay.
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
        };
        _client = new RestClient(new RestClientOptions(baseAddress), configureSerialization: config => config.UseSystemTextJson(jsonOptions));
        _token = token;
        _storeDepartmentId = storeDepartmentId;
    }

    public RestResponse<PurchaseResponceContent> GetPurchase(string orderNum)
    {
        var request = new RestRequest("api/v2/purchases/get/")
            .AddQueryParameter("token", _token)
            .AddQueryParameter("store_department_id", _storeDepartmentId)
            .AddQueryParameter("order_num", orderNum);

        // Failures come back inside the response rather than as exceptions, and Data stays null
        // when the call or parsing fails.
        return _client.ExecuteGet<PurchaseResponceContent>(request);
    }
}
