/*
 * Holds the scheduler server base URLs that callers can try when contacting the server.
 */
namespace ZalneRel.App.Services;



public static class ServerEndpointCatalog

{

    public static readonly string[] CandidateBaseUrls =

    [

        "https://api.scheduler-server.example",

        "https://api.scheduler-server.example"

    ];

}
