/*
 * Returns the service's full list of collection classes as a 200 response to admins only. The
 * policy sits on the class, so it covers every action. No cancellation token reaches the service.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using Application.Dtos;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Authorization;

namespace FENTETRO.API.Controllers
{
    [Authorize(Policy = "RequireAdmin")]
    [Route("[controller]")]
    public class ACollectionClassController : Controller
    {
        readonly IACollectionClassService _service;

        public ACollectionClassController(IACollectionClassService service)
        {
            _service = service;
        }
        
        [HttpGet("list")]
        public async Task<IActionResult> GetAll()
        {
            var list = await _service.GetAllAsync();
            return Ok(list);
        }
    }
}
