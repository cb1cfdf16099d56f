/*
 * Exposes leave-type administration under ui-api/leaveType to authenticated users and passes get,
 * create, update, delete and approval-required changes to LeaveTypeControllerService. It also
 * counts the leaves that use a type. For the admin view it combines the ordered leave types, the
 * approval-required setting from a settings snapshot, and whether any user holds EditLeave on the
 * server resource.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Leave.LeaveModels;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Leave;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Leave
{
	[Route("ui-api/leaveType")]
	[Authorize()]
	public class LeaveTypeController : Controller
	{
		private readonly LeaveService _leaveService;
		private readonly AuthorizationReader _authorizationReader;
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly IUserDatabase _userDatabase;
		private readonly LeaveTypeControllerService _leaveTypeControllerService;

		public LeaveTypeController(LeaveService leaveService, AuthorizationReader authorizationReader, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, LeaveTypeControllerService leaveTypeControllerService)
		{
			_leaveService = leaveService;
			_authorizationReader = authorizationReader;
			_globalAppSettings = globalAppSettings;
			_userDatabase = userDatabase;
			_leaveTypeControllerService = leaveTypeControllerService;
		}
		
		[HttpGet]
		public async Task<LeaveTypeModel> Get(int id, CancellationToken cancellationToken)
		{
			return await _leaveTypeControllerService.GetLeaveTypeAsync(id, cancellationToken);
		}

		/// <summary>
		/// A null id creates a new leave type with the given name and color; any other id updates
		/// that type.
		/// </summary>
		[HttpPost("edit")]
		public async Task Edit(int? id, string name, string color)
		{
			if (id == null)
			{
				await _leaveTypeControllerService.CreateLeaveTypeAsync(name, color);
			}
			else
			{
				await _leaveTypeControllerService.UpdateLeaveTypeAsync(id.Value, name, color);
			}
		}

		/// <summary>
		/// No cancellation token is taken from the request; the delete always runs with
		/// CancellationToken.None.
		/// </summary>
		[HttpPost("delete")]
		public async Task Delete(int id)
		{
			await _leaveTypeControllerService.DeleteLeaveTypeAsync(id, CancellationToken.None);
		}

		/// <summary>
		/// Returns how many leaves reference the type, counted in memory over every leave loaded
		/// from LeaveService; 0 means none use it.
		/// </summary>
		[HttpPost("confirmDelete")]
		public async Task<int> ConfirmDelete(int id)
		{
			var leaves = await _leaveService.GetAllAsync(CancellationToken.None).ConfigureAwait(false);

			return leaves.Count(x => x.LeaveTypeId == id);
		}

		[HttpPost("saveApprovalRequired")]
		public async Task SaveApprovalRequired(bool approvalRequired)
		{
			await _leaveTypeControllerService.SetLeaveApprovalRequiredAsync(approvalRequired);
		}

		[HttpGet("allAdmin")]
		public async Task<LeaveViewModelAdmin> GetLeaveTypes(CancellationToken cancellationToken)
		{
			// Reads approval-required from a snapshot of the global settings taken at request
			// time.
			var settings = _globalAppSettings.GetSnapshot();
			var approvalRequired = settings.GetLeaveApprovalRequired();
			
			var orderedLeaveTypes = await _leaveTypeControllerService.GetOrderedLeaveTypesAsync(cancellationToken);

			var users = await _userDatabase.GetAllUsersAsync(cancellationToken);
			
			var authorizedUsers = await _authorizationReader.GetAuthorizedUsersAsync(ResourceKey.Server, Operation.EditLeave, users, cancellationToken);
			// This is false both for an empty array and for null, because a null Length compared
			// with 0 evaluates to false.
			var isLeaveEditAccessAllowed = authorizedUsers?.Length > 0;
			return new LeaveViewModelAdmin(orderedLeaveTypes, approvalRequired, isLeaveEditAccessAllowed);
		}
	}
}
