/*
 * Exposes the tag combination list at API version 2 and passes all the work to a shared helper.
 * GET forwards the optional getAll flag and the HTTP context. POST first converts the incoming
 * resource to its V3 form, so the helper only ever stores V3 data.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Resources.V3;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V2
{
	[Route("api/tagCombinationList")]
	[Authorize]
	public class TagCombinationListController : Controller
	{
		private readonly TagCombinationListControllerHelper _combinationListControllerHelper;
		private readonly IUris _uris;

		public TagCombinationListController(TagCombinationListControllerHelper combinationListControllerHelper,
			IUris uris)
		{
			_combinationListControllerHelper = combinationListControllerHelper;
			_uris = uris;
		}

		[HttpGet]
		[ApiVersion(2)]
		public async Task<IActionResult> Get(bool? getAll, CancellationToken cancellationToken)
		{
			return await _combinationListControllerHelper.GetTagCombinationListAsync(getAll, HttpContext, cancellationToken);
		}

		[HttpPost]
		[ApiVersion(2)]
		public async Task<IActionResult> Post([FromBody] TagCombinationListResource tagCombinationList)
		{
			// The URI provider is needed only for this conversion to the V3 resource.
			return await _combinationListControllerHelper.SetTagCombinationListAsync(V3TagCombinationListResource.CreateV3TagCombinationListResource(tagCombinationList, _uris));
		}
	}
}
