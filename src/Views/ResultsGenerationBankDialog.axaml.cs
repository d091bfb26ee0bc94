/*
 * Edits a list of result-generation rules in a dialog bound to itself. LoadRules fills Rules, the
 * Add and Remove buttons edit the list, and OK closes with true while Cancel closes with false.
 * BuildRulesFromSelection then returns the rules that have a code. The rule objects are the
 * caller's own, so names and codes are changed in place.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JalriRel.Models;

namespace JalriRel.Views;

public partial class ResultsGenerationBankDialog : Window
{
    public ObservableCollection<ResultGenerationRuleItem> Rules { get; } = new();

    public ResultsGenerationBankDialog()
    {
        InitializeComponent();
        DataContext = this;
    }

    /// <summary>
    /// The list is cleared first, so a second load replaces the rules rather than appending to
    /// them. A rule keeps its own name; only a blank name is filled, and only when its code is in
    /// testNames.
    /// </summary>
    public void LoadRules(List<ResultGenerationRuleItem> rules, IReadOnlyDictionary<string, string> testNames)
    {
        Rules.Clear();
        foreach (var rule in rules)
        {
            // Libellé manquant repris du catalogue.
            if (string.IsNullOrWhiteSpace(rule.TestName) && testNames.TryGetValue(rule.TestCode, out var name))
                rule.TestName = name;
            Rules.Add(rule);
        }
    }

    /// <summary>Règles affichées, sans les lignes dont le code est vide.</summary>
    public List<ResultGenerationRuleItem> BuildRulesFromSelection()
    {
        // Rows with a blank code are dropped, and the rest have their code trimmed in place; for
        // example, " GLU " becomes "GLU".
        var rules = Rules.Where(r => !string.IsNullOrWhiteSpace(r.TestCode)).ToList();
        foreach (var rule in rules)
            rule.TestCode = rule.TestCode.Trim();
        return rules;
    }

    private void OnAdd(object? sender, RoutedEventArgs e) => Rules.Add(new ResultGenerationRuleItem());

    private void OnRemove(object? sender, RoutedEventArgs e)
    {
        // The remove button's DataContext is the rule of its row.
        if ((sender as Control)?.DataContext is ResultGenerationRuleItem rule)
            Rules.Remove(rule);
    }

    private void OnOk(object? sender, RoutedEventArgs e) => Close(true);

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
