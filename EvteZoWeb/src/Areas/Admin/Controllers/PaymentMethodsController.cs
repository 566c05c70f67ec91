/*
 * Administration of payment methods: list, create, edit name and active flag, reorder and delete.
 * Invalid forms are shown again with the entered values, and every successful write redirects to
 * Index with a message.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class PaymentMethodsController(PaymentMethodService methods) : AdminBaseController
{
    [HttpGet]
    public async Task<IActionResult> Index()
    {
        return View(await methods.GetAllAsync());
    }

    [HttpGet]
    public IActionResult Create()
    {
        // A fresh model gives the form its default values.
        return View(new PaymentMethodFormViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(PaymentMethodFormViewModel model)
    {
        if (!ModelState.IsValid)
        {
            // Nothing is saved while validation fails; the entered values are shown again.
            return View(model);
        }

        await methods.CreateAsync(model.Name, model.IsActive);
        TempData["Success"] = "Zahlungsmittel angelegt.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var method = await methods.GetAsync(id);
        if (method is null)
        {
            return NotFound();
        }

        return View(new PaymentMethodFormViewModel
        {
            Id = method.Id,
            Name = method.Name,
            IsActive = method.IsActive
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(Guid id, PaymentMethodFormViewModel model)
    {
        if (!ModelState.IsValid)
        {
            // The id is put back on the model so the redisplayed form still targets the same
            // record.
            model.Id = id;
            return View(model);
        }

        await methods.UpdateAsync(id, model.Name, model.IsActive);
        TempData["Success"] = "Zahlungsmittel aktualisiert.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Move(Guid id, bool up)
    {
        // up chooses the direction; the list order changes only through this action.
        await methods.MoveAsync(id, up);
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id)
    {
        // Deletion returns a result instead of always succeeding, and Report turns it into the
        // message shown after the redirect.
        var result = await methods.DeleteAsync(id);
        this.Report(result, "Zahlungsmittel gelöscht.");
        return RedirectToAction(nameof(Index));
    }
}
