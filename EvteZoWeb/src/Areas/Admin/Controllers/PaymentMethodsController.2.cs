/*
 * Admin CRUD for payment methods: list, create, edit, reorder and delete. The create and edit
 * POSTs validate the form first and show it again on errors. On success they call
 * PaymentMethodService and redirect to Index with a TempData message. Move redirects without a
 * message.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

// Zahlungsmittel verwalten
public class PaymentMethodsController(PaymentMethodService methods) : AdminBaseController
{
    public async Task<IActionResult> Index() => View(await methods.GetAllAsync());

    [HttpGet]
    public IActionResult Create() => View(new PaymentMethodFormViewModel());

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(PaymentMethodFormViewModel model)
    {
        if (!ModelState.IsValid) return View(model);
        await methods.CreateAsync(model.Name, model.IsActive);
        TempData["Success"] = "Zahlungsmittel angelegt.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var method = await methods.GetAsync(id);
        if (method == null) return NotFound();
        // Only id, name and active flag go to the form.
        return View(new PaymentMethodFormViewModel { Id = method.Id, Name = method.Name, IsActive = method.IsActive });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(Guid id, PaymentMethodFormViewModel model)
    {
        // Id is set again so the re-shown form still targets this method.
        if (!ModelState.IsValid) { model.Id = id; return View(model); }
        await methods.UpdateAsync(id, model.Name, model.IsActive);
        TempData["Success"] = "Zahlungsmittel aktualisiert.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Move(Guid id, bool up)
    {
        // Moves the method one place up or down in the list order.
        await methods.MoveAsync(id, up);
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id)
    {
        var result = await methods.DeleteAsync(id);
        this.Report(result, "Zahlungsmittel gelöscht.");
        return RedirectToAction(nameof(Index));
    }
}
