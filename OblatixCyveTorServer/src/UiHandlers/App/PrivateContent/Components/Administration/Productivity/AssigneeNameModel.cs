/*
 * Pairs a numeric id with a display name, taken either from a team (its id and name) or from a
 * server user (its id and display name).
 */
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record AssigneeNameModel(int Id, string Name)
{
  public static AssigneeNameModel Create(Team team)
  {
    return new AssigneeNameModel(team.TeamId, team.Name);
  }

  public static AssigneeNameModel Create(ServerUser user)
  {
    return new AssigneeNameModel(user.UserId, user.DisplayName);
  }
}
