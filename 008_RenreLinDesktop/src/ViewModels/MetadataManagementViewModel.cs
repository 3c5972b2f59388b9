/*
 * Backs the screen where users manage metadata templates and their field definitions, automatic
 * metadata rules per project, and a classification tree. LoadDataAsync fills all four areas from
 * MetadataService and ProjectService, and changing SelectedTemplate reloads that template's
 * fields. Each editor follows the same order of calls: an Open command resets or copies values
 * into the editor properties and raises a dialog flag. The Save command then validates, adds or
 * updates through the service, closes the dialog and reloads. Almost every editing command first
 * passes the license check in EnsureCustomizationAllowed. Tree edits stay in memory until
 * SaveClassificationTreeAsync writes the whole tree back as JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Entities;

namespace RenreLin.ViewModels;

public partial class MetadataManagementViewModel : ObservableObject
{
    /// <summary>
    /// Reads and writes templates, fields, rules and the classification tree JSON; every load and
    /// save in this class goes through it except the project list.
    /// </summary>
    private readonly MetadataService _metadataService;
    private readonly ProjectService _projectService;
    /// <summary>
    /// Optional; when null, the four dialog flag handlers below report nothing and the dialogs
    /// still open and close.
    /// </summary>
    private readonly Services.ActiveSessionService? _activeSessionService;
    /// <summary>
    /// Optional; when null, EnsureCustomizationAllowed and the barcode check in SaveRuleAsync let
    /// every action through.
    /// </summary>
    private readonly License.LicenseManager? _licenseManager;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private ObservableCollection<MetadataTemplate> _templates = new();

    /// <summary>
    /// Kept as a hand-written backing field, not an [ObservableProperty], because the setter must
    /// also refresh the two display properties and start a field reload.
    /// </summary>
    private MetadataTemplate? _selectedTemplate;

    public MetadataTemplate? SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            // SetProperty returns false when the value is unchanged, so choosing the same template
            // again neither raises notifications nor reloads its fields.
            if (SetProperty(ref _selectedTemplate, value))
            {
                OnPropertyChanged(nameof(SelectedTemplateNameDisplay));
                OnPropertyChanged(nameof(SelectedTemplateDescriptionDisplay));
                // Fire-and-forget: the setter cannot await. LoadFieldsForSelectedTemplateAsync
                // catches its own exceptions and reports them in StatusMessage, so a failed load
                // does not escape from the discarded task.
                _ = LoadFieldsForSelectedTemplateAsync();
            }
        }
    }

    /// <summary>
    /// Falls back to the Metadata.FallbackSelectTemplate text while no template is selected; it is
    /// re-raised on selection and on language change so the fallback follows the current language.
    /// </summary>
    public string SelectedTemplateNameDisplay => SelectedTemplate?.Name ?? LocalizationService.Instance.GetString("Metadata.FallbackSelectTemplate");
    /// <summary>
    /// A null selection and an empty description both give the Metadata.FallbackNoDescription text;
    /// the else branch is only reached when SelectedTemplate is non-null.
    /// </summary>
    public string SelectedTemplateDescriptionDisplay => string.IsNullOrEmpty(SelectedTemplate?.Description) 
        ? LocalizationService.Instance.GetString("Metadata.FallbackNoDescription") 
        : SelectedTemplate.Description;

    [ObservableProperty]
    private ObservableCollection<MetadataFieldDefinition> _fieldDefinitions = new();

    [ObservableProperty]
    private ObservableCollection<AutoMetadataRule> _rules = new();

    [ObservableProperty]
    private ObservableCollection<Project> _projects = new();

    /// <summary>
    /// Rebuilt by LoadDataAsync from the stored JSON; SaveNode and DeleteNode change only this
    /// in-memory collection.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ClassificationNodeViewModel> _classificationTree = new();

    /// <summary>
    /// Bound to the tree's current node; it is the parent for new nodes, the target for rename and
    /// delete, and null means no node is chosen.
    /// </summary>
    [ObservableProperty]
    private ClassificationNodeViewModel? _selectedNode;

    // DIALOG FLAGS
    [ObservableProperty]
    private bool _isTemplateDialogOpen;

    [ObservableProperty]
    private bool _isFieldDialogOpen;

    [ObservableProperty]
    private bool _isRuleDialogOpen;

    [ObservableProperty]
    private bool _isNodeDialogOpen;

    /// <summary>
    /// Each dialog flag reports its open state under its own key, so the session service sees one
    /// entry per dialog rather than one shared flag.
    /// </summary>
    partial void OnIsTemplateDialogOpenChanged(bool value) => _activeSessionService?.SetModalState("Metadata.TemplateDialog", value);
    partial void OnIsFieldDialogOpenChanged(bool value) => _activeSessionService?.SetModalState("Metadata.FieldDialog", value);
    partial void OnIsRuleDialogOpenChanged(bool value) => _activeSessionService?.SetModalState("Metadata.RuleDialog", value);
    partial void OnIsNodeDialogOpenChanged(bool value) => _activeSessionService?.SetModalState("Metadata.NodeDialog", value);

    // ==========================================
    // TEMPLATE EDITOR PROPERTIES
    // ==========================================
    [ObservableProperty]
    private string _templateName = string.Empty;

    [ObservableProperty]
    private string _templateDescription = string.Empty;

    [ObservableProperty]
    private string _templateDocType = string.Empty;

    [ObservableProperty]
    private bool _isEditingTemplate;

    /// <summary>
    /// Id of the template loaded by OpenEditTemplateDialog; SaveTemplateAsync updates only when
    /// both this and IsEditingTemplate are set, otherwise it creates a new template.
    /// </summary>
    private Guid? _editingTemplateId;

    // ==========================================
    // FIELD EDITOR PROPERTIES
    // ==========================================
    [ObservableProperty]
    private MetadataFieldType _fieldDataType;

    [ObservableProperty]
    private string _fieldName = string.Empty;

    [ObservableProperty]
    private string _fieldLabel = string.Empty;

    [ObservableProperty]
    private bool _fieldIsRequired;

    [ObservableProperty]
    private string _fieldDefaultValue = string.Empty;

    [ObservableProperty]
    private string _fieldRegexValidation = string.Empty;

    [ObservableProperty]
    private double? _fieldMinValue;

    [ObservableProperty]
    private double? _fieldMaxValue;

    [ObservableProperty]
    private string _fieldPlaceholder = string.Empty;

    [ObservableProperty]
    private string _fieldSelectOptions = string.Empty;

    [ObservableProperty]
    private bool _fieldIsUnique;

    [ObservableProperty]
    private int _fieldSortOrder;

    [ObservableProperty]
    private bool _isEditingField;

    /// <summary>
    /// Set only by OpenEditFieldDialog; OpenAddFieldDialog clears it so a following save inserts a
    /// new field instead of overwriting the last one edited.
    /// </summary>
    private Guid? _editingFieldId;

    // ==========================================
    // RULE EDITOR PROPERTIES
    // ==========================================
    [ObservableProperty]
    private Guid _ruleProjectId;

    [ObservableProperty]
    private string _ruleSourceType = "Barcode";

    [ObservableProperty]
    private string _rulePattern = string.Empty;

    [ObservableProperty]
    private string _ruleTargetFieldName = string.Empty;

    [ObservableProperty]
    private int _ruleApplyToPage = 1;

    [ObservableProperty]
    private bool _isEditingRule;

    /// <summary>
    /// Set only by OpenEditRuleDialog and cleared by OpenAddRuleDialog; paired with IsEditingRule
    /// to choose update or insert in SaveRuleAsync.
    /// </summary>
    private Guid? _editingRuleId;

    // ==========================================
    // NODE EDITOR PROPERTIES
    // ==========================================
    [ObservableProperty]
    private string _nodeName = string.Empty;

    /// <summary>
    /// No node id is stored: rename in SaveNode always acts on SelectedNode as it is at save time.
    /// </summary>
    [ObservableProperty]
    private bool _isEditingNode;

    /// <summary>
    /// Builds a new array of every MetadataFieldType value on each read, in the enum's declared
    /// order, to fill the data type picker.
    /// </summary>
    public IReadOnlyList<MetadataFieldType> FieldTypes => Enum.GetValues<MetadataFieldType>();
    /// <summary>
    /// The four source types a rule may use; "Barcode" is the default in the editor and the only
    /// one with an extra license check in SaveRuleAsync.
    /// </summary>
    public IReadOnlyList<string> RuleSourceTypes => new[] { "Barcode", "OcrRegex", "FilenameRegex", "BatchCode" };

    public MetadataManagementViewModel(MetadataService metadataService, ProjectService projectService, Services.ActiveSessionService? activeSessionService = null, License.LicenseManager? licenseManager = null)
    {
        _metadataService = metadataService;
        _projectService = projectService;
        _activeSessionService = activeSessionService;
        _licenseManager = licenseManager;
        // Assigned to the backing field directly, so no change notification is raised while the
        // object is still being built.
        _statusMessage = LocalizationService.Instance.GetString("Common.Ready");
        // Subscribed to the shared LocalizationService instance; the handler reapplies text that
        // depends on the current language.
        LocalizationService.Instance.LanguageChanged += (_, _) =>
        {
            // Only a status equal to the mgtvm.S001 string or to the literal "Ready" is replaced
            // with Common.Ready in the new language; any other message, such as an error, keeps
            // its wording.
            if (StatusMessage == LocalizationService.Instance["mgtvm.S001"] || StatusMessage == "Ready")
            {
                StatusMessage = LocalizationService.Instance.GetString("Common.Ready");
            }
            OnPropertyChanged(nameof(SelectedTemplateNameDisplay));
            OnPropertyChanged(nameof(SelectedTemplateDescriptionDisplay));
        };
    }

    /// <summary>
    /// Reloads every area in a fixed order and stops at the first exception, leaving earlier areas
    /// updated and later ones as they were, with the error shown in StatusMessage.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            StatusMessage = LocalizationService.Instance.GetString("Metadata.LoadingData");

            // 1. Load templates with fields
            var templates = await _metadataService.GetAllTemplatesWithFieldsAsync();
            // An empty store is seeded with default templates and queried again, so the list is
            // only empty if seeding adds nothing.
            if (!templates.Any())
            {
                await _metadataService.SeedDefaultTemplatesAsync();
                templates = await _metadataService.GetAllTemplatesWithFieldsAsync();
            }
            // The collection is replaced rather than cleared, so the generated property raises one
            // change for the whole list.
            Templates = new ObservableCollection<MetadataTemplate>(templates);

            // An existing selection is left as it is; only a null selection is moved to the first
            // template, which through the setter also loads its fields.
            if (SelectedTemplate == null && Templates.Count > 0)
            {
                SelectedTemplate = Templates.First();
            }

            // 2. Load rules
            var rules = await _metadataService.GetAllRulesAsync();
            Rules = new ObservableCollection<AutoMetadataRule>(rules);

            // 3. Load projects
            var projectsList = await _projectService.GetAllProjectsAsync();
            Projects = new ObservableCollection<Project>(projectsList);

            // Only an empty project id is filled in, so a project the user already picked in the
            // rule editor survives a reload.
            if (Projects.Count > 0 && RuleProjectId == Guid.Empty)
            {
                RuleProjectId = Projects.First().Id;
            }

            // 4. Load classification tree
            var treeJson = await _metadataService.GetClassificationTreeJsonAsync();
            // A JSON document that deserializes to null leaves the current tree untouched;
            // otherwise the tree is replaced by the stored one, so unsaved node edits are dropped
            // whenever this method runs, including after each template save or delete.
            var dto = System.Text.Json.JsonSerializer.Deserialize<ClassificationNodeDto>(treeJson);
            if (dto != null)
            {
                ClassificationTree.Clear();
                ClassificationTree.Add(ConvertToViewModel(dto));
            }

            StatusMessage = LocalizationService.Instance.GetString("Metadata.LoadingComplete");
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("Metadata.ErrorLoadingData", ex.Message);
        }
    }

    /// <summary>
    /// Shared by the SelectedTemplate setter and by the field commands, which call it after every
    /// add, update, delete or reorder.
    /// </summary>
    private async Task LoadFieldsForSelectedTemplateAsync()
    {
        // With no template selected the list is emptied in place rather than replaced.
        if (SelectedTemplate == null)
        {
            FieldDefinitions.Clear();
            return;
        }

        try
        {
            var fields = await _metadataService.GetFieldsByTemplateIdAsync(SelectedTemplate.Id);
            // Sorted by SortOrder so that list positions match sort order; MoveFieldUpAsync and
            // MoveFieldDownAsync rely on this when they look up neighbours by index.
            FieldDefinitions = new ObservableCollection<MetadataFieldDefinition>(fields.OrderBy(f => f.SortOrder));
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("Metadata.ErrorLoadingFields", ex.Message);
        }
    }

    /// <summary>
    /// Returns true when no license manager is present or the "Customization" feature is allowed;
    /// otherwise it shows why in StatusMessage and a warning box and returns false, and the calling
    /// command stops.
    /// </summary>
    private bool EnsureCustomizationAllowed()
    {
        if (_licenseManager == null || _licenseManager.IsFeatureAllowed("Customization"))
        {
            return true;
        }

        StatusMessage = _licenseManager.GetFeatureLockReason("Customization");
        // The message box blocks until dismissed, so the command returns only after the user has
        // seen the reason.
        System.Windows.MessageBox.Show(StatusMessage, LocalizationService.Instance["SetV.S058"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        return false;
    }

    // ==========================================
    // TEMPLATE ACTIONS
    // ==========================================
    [RelayCommand]
    private void OpenAddTemplateDialog()
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        // Resets every template editor value so no data is left over from a previous edit.
        TemplateName = string.Empty;
        TemplateDescription = string.Empty;
        TemplateDocType = string.Empty;
        IsEditingTemplate = false;
        _editingTemplateId = null;
        IsTemplateDialogOpen = true;
    }

    [RelayCommand]
    private void OpenEditTemplateDialog()
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        // The license check comes first, so without customization rights the warning appears even
        // when nothing is selected.
        if (SelectedTemplate == null)
        {
            return;
        }

        TemplateName = SelectedTemplate.Name;
        // A null description becomes an empty string so the editor text box never receives null.
        TemplateDescription = SelectedTemplate.Description ?? string.Empty;
        TemplateDocType = SelectedTemplate.DocumentType;
        IsEditingTemplate = true;
        _editingTemplateId = SelectedTemplate.Id;
        IsTemplateDialogOpen = true;
    }

    [RelayCommand]
    private void CloseTemplateDialog()
    {
        IsTemplateDialogOpen = false;
    }

    [RelayCommand]
    private async Task SaveTemplateAsync()
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(TemplateName))
        {
            StatusMessage = LocalizationService.Instance.GetString("Metadata.TemplateNameNotEmpty");
            return;
        }

        if (string.IsNullOrWhiteSpace(TemplateDocType))
        {
            StatusMessage = LocalizationService.Instance.GetString("Metadata.TemplateDocTypeNotEmpty");
            return;
        }

        try
        {
            // The template is looked up in the loaded Templates list by the remembered id; if it
            // is no longer there, nothing is updated, but the dialog still closes and data
            // reloads.
            if (IsEditingTemplate && _editingTemplateId.HasValue)
            {
                var templateToUpdate = Templates.FirstOrDefault(t => t.Id == _editingTemplateId.Value);
                if (templateToUpdate != null)
                {
                    templateToUpdate.Name = TemplateName;
                    // Blank or whitespace-only text is stored as null rather than as an empty
                    // string; SaveFieldAsync applies the same rule to each optional field text.
                    templateToUpdate.Description = string.IsNullOrWhiteSpace(TemplateDescription) 
                        ? null 
                        : TemplateDescription;
                    templateToUpdate.DocumentType = TemplateDocType;
                    await _metadataService.UpdateTemplateAsync(templateToUpdate);
                    StatusMessage = LocalizationService.Instance.Format("Metadata.UpdatedTemplate", TemplateName);
                }
            }
            else
            {
                var newTemplate = new MetadataTemplate
                {
                    Name = TemplateName,
                    Description = string.IsNullOrWhiteSpace(TemplateDescription) 
                        ? null 
                        : TemplateDescription,
                    DocumentType = TemplateDocType
                };
                await _metadataService.AddTemplateAsync(newTemplate);
                StatusMessage = LocalizationService.Instance.Format("Metadata.CreatedTemplate", TemplateName);
            }

            // The dialog closes before the reload, so a reload error shows in StatusMessage with
            // the dialog already closed.
            IsTemplateDialogOpen = false;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("Metadata.ErrorSavingTemplate", ex.Message);
        }
    }

    [RelayCommand]
    private async Task DeleteTemplateAsync()
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        if (SelectedTemplate == null)
        {
            return;
        }

        // The name is read before deletion because the selection is cleared below and the status
        // message still needs it.
        var name = SelectedTemplate.Name;
        try
        {
            await _metadataService.DeleteTemplateAsync(SelectedTemplate.Id);
            StatusMessage = LocalizationService.Instance.Format("Metadata.DeletedTemplate", name);
            // Clearing the selection empties the field list through the setter; LoadDataAsync then
            // selects the first remaining template, if any.
            SelectedTemplate = null;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("Metadata.ErrorDeletingTemplate", ex.Message);
        }
    }

    // ==========================================
    // FIELD DEFINITION ACTIONS
    // ==========================================
    [RelayCommand]
    private void OpenAddFieldDialog()
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        // Fields always belong to a template, so SaveFieldAsync uses SelectedTemplate.Id as the
        // new field's TemplateId.
        if (SelectedTemplate == null)
        {
            StatusMessage = LocalizationService.Instance.GetString("Metadata.SelectTemplateFirst");
            return;
        }

        FieldName = string.Empty;
        FieldLabel = string.Empty;
        FieldDataType = MetadataFieldType.Text;
        FieldIsRequired = false;
        FieldDefaultValue = string.Empty;
        FieldRegexValidation = string.Empty;
        FieldMinValue = null;
        FieldMaxValue = null;
        FieldPlaceholder = string.Empty;
        FieldSelectOptions = string.Empty;
        FieldIsUnique = false;
        // A new field is placed after the current ones: with 3 fields listed, FieldSortOrder
        // starts at 4.
        FieldSortOrder = FieldDefinitions.Count + 1;
        IsEditingField = false;
        _editingFieldId = null;
        IsFieldDialogOpen = true;
    }

    [RelayCommand]
    private void OpenEditFieldDialog(MetadataFieldDefinition field)
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        // The field comes as the command parameter from the row that was clicked, not from a
        // selection property.
        if (field == null) return;

        FieldName = field.Name;
        FieldLabel = field.Label;
        FieldDataType = field.DataType;
        FieldIsRequired = field.IsRequired;
        // Optional texts map null to an empty string for editing; SaveFieldAsync maps blank text
        // back to null.
        FieldDefaultValue = field.DefaultValue ?? string.Empty;
        FieldRegexValidation = field.RegexValidation ?? string.Empty;
        FieldMinValue = field.MinValue;
        FieldMaxValue = field.MaxValue;
        FieldPlaceholder = field.Placeholder ?? string.Empty;
        FieldSelectOptions = field.SelectOptions ?? string.Empty;
        FieldIsUnique = field.IsUnique;
        FieldSortOrder = field.SortOrder;
        IsEditingField = true;
        _editingFieldId = field.Id;
        IsFieldDialogOpen = true;
    }

    [RelayCommand]
    private void CloseFieldDialog()
    {
        IsFieldDialogOpen = false;
    }

    [RelayCommand]
    private async Task SaveFieldAsync()
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        // With no selected template the save stops with no status message.
        if (SelectedTemplate == null) return;

        if (string.IsNullOrWhiteSpace(FieldName) || string.IsNullOrWhiteSpace(FieldLabel))
        {
            StatusMessage = LocalizationService.Instance.GetString("Metadata.FieldNameLabelNotEmpty");
            return;
        }

        try
        {
            // The entity in FieldDefinitions is changed in place and then sent to the service, so
            // the shown list changes even before the reload.
            if (IsEditingField && _editingFieldId.HasValue)
            {
                var fieldToUpdate = FieldDefinitions.FirstOrDefault(f => f.Id == _editingFieldId.Value);
                if (fieldToUpdate != null)
                {
                    fieldToUpdate.Name = FieldName;
                    fieldToUpdate.Label = FieldLabel;
                    fieldToUpdate.DataType = FieldDataType;
                    fieldToUpdate.IsRequired = FieldIsRequired;
                    fieldToUpdate.DefaultValue = string.IsNullOrWhiteSpace(FieldDefaultValue) ? null : FieldDefaultValue;
                    fieldToUpdate.RegexValidation = string.IsNullOrWhiteSpace(FieldRegexValidation) ? null : FieldRegexValidation;
                    fieldToUpdate.MinValue = FieldMinValue;
                    fieldToUpdate.MaxValue = FieldMaxValue;
                    fieldToUpdate.Placeholder = string.IsNullOrWhiteSpace(FieldPlaceholder) ? null : FieldPlaceholder;
                    fieldToUpdate.SelectOptions = string.IsNullOrWhiteSpace(FieldSelectOptions) ? null : FieldSelectOptions;
                    fieldToUpdate.IsUnique = FieldIsUnique;
                    fieldToUpdate.SortOrder = FieldSortOrder;
                    await _metadataService.UpdateFieldDefinitionAsync(fieldToUpdate);
                    StatusMessage = LocalizationService.Instance.Format("Metadata.UpdatedField", FieldLabel);
                }
            }
            else
            {
                var newField = new MetadataFieldDefinition
                {
                    TemplateId = SelectedTemplate.Id,
                    Name = FieldName,
                    Label = FieldLabel,
                    DataType = FieldDataType,
                    IsRequired = FieldIsRequired,
                    DefaultValue = string.IsNullOrWhiteSpace(FieldDefaultValue) ? null : FieldDefaultValue,
                    RegexValidation = string.IsNullOrWhiteSpace(FieldRegexValidation) ? null : FieldRegexValidation,
                    MinValue = FieldMinValue,
                    MaxValue = FieldMaxValue,
                    Placeholder = string.IsNullOrWhiteSpace(FieldPlaceholder) ? null : FieldPlaceholder,
                    SelectOptions = string.IsNullOrWhiteSpace(FieldSelectOptions) ? null : FieldSelectOptions,
                    IsUnique = FieldIsUnique,
                    SortOrder = FieldSortOrder
                };
                await _metadataService.AddFieldDefinitionAsync(newField);
                StatusMessage = LocalizationService.Instance.Format("Metadata.AddedField", FieldLabel);
            }

            // Only the fields are reloaded; templates, rules and the tree are left as they are.
            IsFieldDialogOpen = false;
            await LoadFieldsForSelectedTemplateAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("Metadata.ErrorSavingField", ex.Message);
        }
    }

    [RelayCommand]
    private async Task DeleteFieldAsync(MetadataFieldDefinition field)
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        if (field == null) return;

        // The label is read before the delete call so the status message can name the field.
        var label = field.Label;
        try
        {
            await _metadataService.DeleteFieldDefinitionAsync(field.Id);
            StatusMessage = LocalizationService.Instance.Format("Metadata.DeletedField", label);
            await LoadFieldsForSelectedTemplateAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("Metadata.ErrorDeletingField", ex.Message);
        }
    }

    [RelayCommand]
    private async Task MoveFieldUpAsync(MetadataFieldDefinition field)
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        if (field == null) return;
        // IndexOf gives -1 for a field not in the current list; the check below treats that the
        // same as the first row.
        int index = FieldDefinitions.IndexOf(field);
        // An index of 0 (already first) or -1 (not found) leaves the order unchanged.
        if (index <= 0) return;

        var prevField = FieldDefinitions[index - 1];
        // Swaps sort values with the row above: a field at index 2 with SortOrder 3 and a
        // neighbour with SortOrder 2 end up with 2 and 3, and the sorted reload shows them in
        // swapped places.
        var temp = field.SortOrder;
        field.SortOrder = prevField.SortOrder;
        prevField.SortOrder = temp;

        try
        {
            // Both fields are saved one after another, then the list is rebuilt from the store in
            // SortOrder order.
            await _metadataService.UpdateFieldDefinitionAsync(field);
            await _metadataService.UpdateFieldDefinitionAsync(prevField);
            await LoadFieldsForSelectedTemplateAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("Metadata.ErrorReordering", ex.Message);
        }
    }

    [RelayCommand]
    private async Task MoveFieldDownAsync(MetadataFieldDefinition field)
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        if (field == null) return;
        int index = FieldDefinitions.IndexOf(field);
        // The last row cannot move down: with 4 fields, index 3 equals Count - 1 and returns; -1
        // means the field is not in the list.
        if (index < 0 || index >= FieldDefinitions.Count - 1) return;

        // Same swap as MoveFieldUpAsync but with the row below.
        var nextField = FieldDefinitions[index + 1];
        var temp = field.SortOrder;
        field.SortOrder = nextField.SortOrder;
        nextField.SortOrder = temp;

        try
        {
            await _metadataService.UpdateFieldDefinitionAsync(field);
            await _metadataService.UpdateFieldDefinitionAsync(nextField);
            await LoadFieldsForSelectedTemplateAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("Metadata.ErrorReordering", ex.Message);
        }
    }

    // ==========================================
    // RULE ACTIONS
    // ==========================================
    [RelayCommand]
    private void OpenAddRuleDialog()
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        // A rule needs a project, so the dialog does not open while the project list is empty.
        if (!Projects.Any())
        {
            StatusMessage = LocalizationService.Instance.GetString("Metadata.CreateProjectFirst");
            return;
        }

        // Unlike LoadDataAsync, opening the add dialog always resets the project to the first one
        // in the list.
        RuleProjectId = Projects.First().Id;
        RuleSourceType = "Barcode";
        RulePattern = string.Empty;
        RuleTargetFieldName = string.Empty;
        RuleApplyToPage = 1;
        IsEditingRule = false;
        _editingRuleId = null;
        IsRuleDialogOpen = true;
    }

    [RelayCommand]
    private void OpenEditRuleDialog(AutoMetadataRule rule)
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        if (rule == null) return;

        RuleProjectId = rule.ProjectId;
        // The stored source type is copied as is; it need not be one of RuleSourceTypes.
        RuleSourceType = rule.SourceType;
        RulePattern = rule.Pattern;
        RuleTargetFieldName = rule.TargetFieldName;
        RuleApplyToPage = rule.ApplyToPageNumber;
        IsEditingRule = true;
        _editingRuleId = rule.Id;
        IsRuleDialogOpen = true;
    }

    [RelayCommand]
    private void CloseRuleDialog()
    {
        IsRuleDialogOpen = false;
    }

    [RelayCommand]
    private async Task SaveRuleAsync()
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        // Barcode rules also need the "Barcode" feature; the match ignores case, and with no
        // license manager the check is skipped.
        if (string.Equals(RuleSourceType, "Barcode", StringComparison.OrdinalIgnoreCase)
            && _licenseManager != null
            && !_licenseManager.IsFeatureAllowed("Barcode"))
        {
            StatusMessage = _licenseManager.GetFeatureLockReason("Barcode");
            System.Windows.MessageBox.Show(StatusMessage, LocalizationService.Instance["SetV.S058"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Pattern and target field name are the only required inputs; project and page number are
        // saved as they are.
        if (string.IsNullOrWhiteSpace(RulePattern) || string.IsNullOrWhiteSpace(RuleTargetFieldName))
        {
            StatusMessage = LocalizationService.Instance.GetString("Metadata.PatternTargetNotEmpty");
            return;
        }

        try
        {
            // The rule is found in the loaded Rules list by id; if it is missing, nothing is
            // saved, but the dialog closes and rules reload.
            if (IsEditingRule && _editingRuleId.HasValue)
            {
                var ruleToUpdate = Rules.FirstOrDefault(r => r.Id == _editingRuleId.Value);
                if (ruleToUpdate != null)
                {
                    ruleToUpdate.ProjectId = RuleProjectId;
                    ruleToUpdate.SourceType = RuleSourceType;
                    ruleToUpdate.Pattern = RulePattern;
                    ruleToUpdate.TargetFieldName = RuleTargetFieldName;
                    ruleToUpdate.ApplyToPageNumber = RuleApplyToPage;
                    await _metadataService.UpdateRuleAsync(ruleToUpdate);
                    StatusMessage = LocalizationService.Instance.GetString("Metadata.UpdatedRule");
                }
            }
            else
            {
                var newRule = new AutoMetadataRule
                {
                    ProjectId = RuleProjectId,
                    SourceType = RuleSourceType,
                    Pattern = RulePattern,
                    TargetFieldName = RuleTargetFieldName,
                    ApplyToPageNumber = RuleApplyToPage
                };
                await _metadataService.AddRuleAsync(newRule);
                StatusMessage = LocalizationService.Instance.GetString("Metadata.AddedRule");
            }

            // Only the rules are fetched again after a save, not the rest of the data.
            IsRuleDialogOpen = false;
            var rules = await _metadataService.GetAllRulesAsync();
            Rules = new ObservableCollection<AutoMetadataRule>(rules);
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("Metadata.ErrorSavingRule", ex.Message);
        }
    }

    [RelayCommand]
    private async Task DeleteRuleAsync(AutoMetadataRule rule)
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        if (rule == null) return;

        try
        {
            await _metadataService.DeleteRuleAsync(rule.Id);
            StatusMessage = LocalizationService.Instance.GetString("Metadata.DeletedRule");
            // The rule list is fetched again after deletion rather than removing the item locally,
            // so it matches the store.
            var rules = await _metadataService.GetAllRulesAsync();
            Rules = new ObservableCollection<AutoMetadataRule>(rules);
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("Metadata.ErrorDeletingRule", ex.Message);
        }
    }

    // ==========================================
    // CLASSIFICATION TREE ACTIONS
    // ==========================================
    [RelayCommand]
    private void OpenAddNodeDialog()
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        // Can add node to root if tree is empty, or as child if a node is selected
        if (SelectedNode == null && ClassificationTree.Count > 0)
        {
            StatusMessage = LocalizationService.Instance.GetString("Metadata.SelectParentNodeFirst");
            return;
        }

        // Which parent the node gets is decided in SaveNode from SelectedNode, not here.
        NodeName = string.Empty;
        IsEditingNode = false;
        IsNodeDialogOpen = true;
    }

    [RelayCommand]
    private void OpenRenameNodeDialog()
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        // Rename needs a selected node; there is no status message when none is chosen.
        if (SelectedNode == null) return;

        NodeName = SelectedNode.Name;
        IsEditingNode = true;
        IsNodeDialogOpen = true;
    }

    [RelayCommand]
    private void CloseNodeDialog()
    {
        IsNodeDialogOpen = false;
    }

    [RelayCommand]
    private void SaveNode()
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(NodeName))
        {
            StatusMessage = LocalizationService.Instance.GetString("Metadata.NodeNameNotEmpty");
            return;
        }

        // Rename and add change only the in-memory tree; nothing is stored until
        // SaveClassificationTreeAsync runs.
        if (IsEditingNode)
        {
            if (SelectedNode != null)
            {
                SelectedNode.Name = NodeName;
                StatusMessage = LocalizationService.Instance.Format("Metadata.RenamedNode", NodeName);
            }
        }
        else
        {
            // New nodes get only a name; AssociatedTemplateName is left unset.
            var newNode = new ClassificationNodeViewModel { Name = NodeName };
            if (SelectedNode != null)
            {
                // The new node becomes a child of the selected node, which is expanded so the new
                // child can be seen.
                SelectedNode.Children.Add(newNode);
                SelectedNode.IsExpanded = true;
                StatusMessage = LocalizationService.Instance.Format("Metadata.AddedChildNode", NodeName, SelectedNode.Name);
            }
            else
            {
                // With no node selected the new node is added at the top level, which
                // OpenAddNodeDialog allows only while the tree is empty.
                ClassificationTree.Add(newNode);
                StatusMessage = LocalizationService.Instance.Format("Metadata.AddedRootNode", NodeName);
            }
        }

        IsNodeDialogOpen = false;
    }

    [RelayCommand]
    private void DeleteNode()
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        if (SelectedNode == null) return;

        // Locate parent in tree to remove it
        var parent = FindParent(ClassificationTree, SelectedNode);
        // A non-null parent means the node is nested; null means it is a top-level node, or not
        // found, in which case Remove on the root list changes nothing.
        if (parent != null)
        {
            parent.Children.Remove(SelectedNode);
            StatusMessage = LocalizationService.Instance.Format("Metadata.DeletedNode", SelectedNode.Name);
        }
        else
        {
            ClassificationTree.Remove(SelectedNode);
            StatusMessage = LocalizationService.Instance.Format("Metadata.DeletedRootNode", SelectedNode.Name);
        }

        // The selection is cleared after removal so later commands do not act on a node that is no
        // longer in the tree.
        SelectedNode = null;
    }

    [RelayCommand]
    private async Task SaveClassificationTreeAsync()
    {
        if (!EnsureCustomizationAllowed())
        {
            return;
        }

        // An empty tree is not saved, so a stored tree cannot be replaced by an empty one from
        // here.
        if (!ClassificationTree.Any())
        {
            StatusMessage = LocalizationService.Instance.GetString("Metadata.NoTreeToSave");
            return;
        }

        try
        {
            // Serializes the first top-level node with its whole subtree into one JSON document,
            // the same single-root shape LoadDataAsync reads back.
            var rootVm = ClassificationTree.First();
            var rootDto = ConvertToDto(rootVm);
            var treeJson = System.Text.Json.JsonSerializer.Serialize(rootDto);
            await _metadataService.SetClassificationTreeJsonAsync(treeJson);
            StatusMessage = LocalizationService.Instance.GetString("Metadata.SavedTreeSuccess");
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("Metadata.ErrorSavingTree", ex.Message);
        }
    }

    // Helper: DTO -> ViewModel
    private ClassificationNodeViewModel ConvertToViewModel(ClassificationNodeDto dto)
    {
        // Recursive copy, depth first: every child DTO becomes a child view model in the same
        // order.
        var vm = new ClassificationNodeViewModel
        {
            Name = dto.Name,
            AssociatedTemplateName = dto.AssociatedTemplateName
        };
        foreach (var child in dto.Children)
        {
            vm.Children.Add(ConvertToViewModel(child));
        }
        return vm;
    }

    // Helper: ViewModel -> DTO
    private ClassificationNodeDto ConvertToDto(ClassificationNodeViewModel vm)
    {
        // Mirror of ConvertToViewModel, copying the same two values plus children so a load
        // followed by a save keeps the tree's shape.
        var dto = new ClassificationNodeDto
        {
            Name = vm.Name,
            AssociatedTemplateName = vm.AssociatedTemplateName
        };
        foreach (var child in vm.Children)
        {
            dto.Children.Add(ConvertToDto(child));
        }
        return dto;
    }

    // Helper: Find parent of target in current tree
    private ClassificationNodeViewModel? FindParent(System.Collections.Generic.IEnumerable<ClassificationNodeViewModel> nodes, ClassificationNodeViewModel target)
    {
        // Depth-first search: each node's direct children are checked before going deeper into
        // them.
        foreach (var node in nodes)
        {
            // Contains checks the children of this node only; deeper levels are handled by the
            // recursive call below.
            if (node.Children.Contains(target))
            {
                return node;
            }
            // The first parent found is returned; null after all nodes means the target is a
            // top-level node or not in the tree.
            var found = FindParent(node.Children, target);
            if (found != null) return found;
        }
        return null;
    }
}
