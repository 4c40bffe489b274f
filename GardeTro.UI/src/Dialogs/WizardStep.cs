using Avalonia.Controls;
using System;

namespace GardeTro.UI.Dialogs;

/// <summary>
/// Represents a step in a wizard dialog that provides navigation and validation handlers for wizard steps.
/// </summary>
/// <remarks>Use <see cref="WizardStep"/> to define individual steps in a <see cref="StandardWizardDialog"/>. Each
/// step can have custom logic for entering, exiting, and validating, allowing for complex multi-step workflows.</remarks>
/// <param name="title">The title of the step.</param>
/// <param name="content">The UI content associated with the step.</param>
public class WizardStep
{
   /// <summary>
   /// Title and Content are fixed at construction, unlike the settable handlers.
   /// </summary>
   public string Title { get; }
   public Control Content { get; }

   /// <summary>
   /// The action to invoke when this step is entered. Null if no specific action is needed.
   /// </summary>
   public Action<StandardWizardDialog>? EnterHandler { get; set; }
   /// <summary>
   /// The action to invoke when leaving this step. Null if no specific action is needed.
   /// </summary>
   public Action<StandardWizardDialog>? ExitHandler { get; set; }
   /// <summary>
   /// The function to validate this step. Should return true if the step is valid, false otherwise. 
   /// If null, the step is considered always valid.
   /// </summary>
   public Func<StandardWizardDialog, bool>? ValidateHandler { get; set; }

   public WizardStep(string title, Control content)
   {
      Title = title;
      Content = content;
   }

   /// <summary>
   /// The handler is read on each call, so one assigned or replaced after construction takes effect
   /// on the next entry or exit.
   /// </summary>
   internal void OnEnter(StandardWizardDialog w) => EnterHandler?.Invoke(w);
   internal void OnExit(StandardWizardDialog w) => ExitHandler?.Invoke(w);
   /// <summary>
   /// The fallback to true applies only when no handler is set. A handler's own false result is
   /// returned unchanged.
   /// </summary>
   internal bool OnValidate(StandardWizardDialog w) => ValidateHandler?.Invoke(w) ?? true;
}
