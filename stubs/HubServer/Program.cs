// Stand-in for the back end's SignalR server, which is not here. One hub at /hub files each
// connection under its "user" query value; each input line "USER MESSAGE" sends MESSAGE to that
// user's connections as "Target". Stops on Ctrl+C or at the end of its input.
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace HubServer
{
    public class UserHub : Hub
    {
        public override Task OnConnectedAsync()
        {
            return Groups.AddToGroupAsync(Context.ConnectionId, Context.GetHttpContext().Request.Query["user"]);
        }
    }

    public static class Program
    {
        public static async Task<WebApplication> StartAsync(string[] i_Args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(i_Args);
            builder.Services.AddSignalR();
            WebApplication app = builder.Build();
            app.MapHub<UserHub>("/hub");
            await app.StartAsync();
            return app;
        }

        public static Task SendAsync(WebApplication i_App, string i_User, string i_Message)
        {
            return i_App.Services.GetRequiredService<IHubContext<UserHub>>().Clients.Group(i_User).SendAsync("Target", i_Message);
        }

        public static async Task Main(string[] i_Args)
        {
            WebApplication app = await StartAsync(i_Args);
            _ = Task.Run(async () =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null)
                {
                    string[] parts = line.Split(' ', 2);
                    if (parts.Length == 2)
                    {
                        await SendAsync(app, parts[0], parts[1]);
                    }
                }

                app.Lifetime.StopApplication();
            });
            await app.WaitForShutdownAsync();
        }
    }
}
