// The filter bar of the report page (FilterControl.ascx): the current filters, New Filter, Delete All, match all or
// any, the Daily/Weekly/Monthly activity charts and the PDF/CSV export. Its state lives in the hidden field
// FilterControl_IniValueField as name=value lines: ChartMode=daily|weekly|monthly, MatchAll=1|0 and
// Filter<n>=<criterion>;<1 matches, 0 doesn't match>;<value>.
var FilterControl_state = null;

function FilterControl_field() {
    return $('input[id$="FilterControl_IniValueField"]');
}

function FilterControl_tr(st) {
    return FilterControl_state.translations && FilterControl_state.translations[st] ? FilterControl_state.translations[st] : st;
}

function FilterControl_load() {
    var state = { chartMode: 'daily', matchAll: true, filters: [] };
    var lines = (FilterControl_field().val() || '').split('\n');
    for (var i = 0; i < lines.length; i++) {
        var eq = lines[i].indexOf('='), name = lines[i].substr(0, eq), value = lines[i].substr(eq + 1);
        if (name == 'ChartMode')
            state.chartMode = value;
        else if (name == 'MatchAll')
            state.matchAll = value != '0';
        else if (name.indexOf('Filter') == 0) {
            var parts = value.split(';');
            state.filters.push({ criterion: parseInt(parts[0]), match: parts[1] == '1', value: parts.slice(2).join(';') });
        }
    }
    return state;
}

function FilterControl_save() {
    var s = FilterControl_state, lines = ['ChartMode=' + s.chartMode, 'MatchAll=' + (s.matchAll ? '1' : '0')];
    for (var i = 0; i < s.filters.length; i++)
        lines.push('Filter' + (i + 1) + '=' + s.filters[i].criterion + ';' + (s.filters[i].match ? '1' : '0') + ';' + s.filters[i].value);
    FilterControl_field().val(lines.join('\n'));
}

function FilterControl_criterion(id) {
    var criteria = FilterControl_state.criteria || [];
    for (var i = 0; i < criteria.length; i++)
        if (criteria[i].id == id)
            return criteria[i];
    return null;
}

function FilterControl_text(filter) {
    var criterion = FilterControl_criterion(filter.criterion), value = filter.value;
    if (criterion && criterion.values)
        for (var i = 0; i < criterion.values.length; i++)
            if (criterion.values[i].value == filter.value)
                value = criterion.values[i].text;
    return (criterion ? criterion.name : filter.criterion) + ' ' + FilterControl_tr(filter.match ? 'matches' : "doesn't match") + ' ' + value;
}

function FilterControl_link(text, title, onclick) {
    return $('<a href="#" class="FilterControlLink"></a>').text(text).attr('title', title || text).click(function () { onclick(); return false; });
}

function FilterControl_render() {
    var s = FilterControl_state, div = FilterControl_field().parent(), bar = $('<div class="FilterControl"></div>');
    div.children('.FilterControl').remove();
    if (s.showFilters) {
        bar.append($('<span class="FilterControlLabel"></span>').text(FilterControl_tr('Filters:')));
        $.each(s.filters, function (i, filter) {
            var item = $('<span class="FilterControlFilter"></span>');
            if (i > 0)
                item.append($('<span class="FilterControlJoin"></span>').text(FilterControl_tr(s.matchAll ? 'and' : 'or')));
            item.append(FilterControl_link(FilterControl_text(filter), FilterControl_tr('Edit filter'), function () { FilterControl_dialog(i); }));
            item.append(FilterControl_link('x', FilterControl_tr('Delete filter'), function () {
                s.filters.splice(i, 1);
                FilterControl_changed();
            }).addClass('FilterControlDelete'));
            bar.append(item);
        });
        bar.append(FilterControl_link(FilterControl_tr('New Filter'), FilterControl_tr('Create new filter'), function () { FilterControl_dialog(-1); }));
        if (s.filters.length > 0)
            bar.append(FilterControl_link(FilterControl_tr('Delete All'), FilterControl_tr('Delete all filters'), FilterControl_deleteAll));
        if (s.filters.length > 1) {
            bar.append($('<span class="FilterControlLabel"></span>').text(FilterControl_tr('Match filters:')));
            bar.append(FilterControl_link(FilterControl_tr('all'), FilterControl_tr('Match all filters (AND)'), function () { s.matchAll = true; FilterControl_changed(); }).toggleClass('FilterControlSelected', s.matchAll));
            bar.append(FilterControl_link(FilterControl_tr('any'), FilterControl_tr('Match any filter (OR)'), function () { s.matchAll = false; FilterControl_changed(); }).toggleClass('FilterControlSelected', !s.matchAll));
        }
    }
    if (s.showChartMode) {
        bar.append($('<span class="FilterControlLabel"></span>').text(FilterControl_tr('Charts:')));
        $.each([['daily', 'Daily'], ['weekly', 'Weekly'], ['monthly', 'Monthly']], function (i, mode) {
            bar.append(FilterControl_link(FilterControl_tr(mode[1]), FilterControl_tr(mode[1] + ' activity charts'), function () {
                s.chartMode = mode[0];
                FilterControl_save();
                s.callbacks.chartModeUpdated();
            }).toggleClass('FilterControlSelected', s.chartMode == mode[0]));
        });
    }
    bar.append($('<span class="FilterControlLabel"></span>').text(FilterControl_tr('Export:')));
    bar.append($('<button type="button"></button>').text('PDF').attr('title', FilterControl_tr('Export as PDF')).button().click(function () { s.callbacks.pdfExport(); }));
    bar.append($('<button type="button"></button>').text('CSV').attr('title', FilterControl_tr('Export as CSV')).button().click(function () { s.callbacks.csvExport(); }));
    div.append(bar);
}

function FilterControl_changed() {
    FilterControl_save();
    FilterControl_render();
    FilterControl_state.callbacks.filterUpdated();
}

function FilterControl_deleteAll() {
    var buttons = {};
    buttons[FilterControl_tr('Yes')] = function () {
        $(this).dialog('destroy');
        FilterControl_state.filters = [];
        FilterControl_changed();
    };
    buttons[FilterControl_tr('No')] = function () { $(this).dialog('destroy'); };
    $('<div></div>').text(FilterControl_tr('Delete all filters?')).dialog({ modal: true, resizable: false, title: FilterControl_tr('Delete All'), buttons: buttons });
}

// The New Filter (index -1) or Edit filter dialog
function FilterControl_dialog(index) {
    var s = FilterControl_state, filter = index >= 0 ? s.filters[index] : { criterion: 0, match: true, value: '' };
    var dialog = $('<div class="FilterControlDialog"><select class="FilterCriterion"></select> <select class="FilterMatch"></select> <span class="FilterValue"></span><div class="FilterMessage"></div></div>');
    var criterion = dialog.find('.FilterCriterion').append($('<option value=""></option>'));
    $.each(s.criteria || [], function (i, c) { criterion.append($('<option></option>').val(c.id).text(c.name)); });
    criterion.val(filter.criterion || '');
    dialog.find('.FilterMatch').append($('<option value="1"></option>').text(FilterControl_tr('matches')))
        .append($('<option value="0"></option>').text(FilterControl_tr("doesn't match"))).val(filter.match ? '1' : '0');
    function showValue() {
        var c = FilterControl_criterion(criterion.val()), span = dialog.find('.FilterValue').empty();
        if (c && c.values) {
            var select = $('<select class="FilterValueInput"><option value=""></option></select>');
            $.each(c.values, function (i, v) { select.append($('<option></option>').val(v.value).text(v.text)); });
            span.append(select.val(filter.value));
        } else
            span.append($('<input type="text" class="FilterValueInput" />').val(filter.value));
    }
    criterion.change(showValue);
    showValue();
    var buttons = {};
    buttons[FilterControl_tr(index >= 0 ? 'Apply' : 'Add')] = function () {
        var c = FilterControl_criterion(criterion.val()), value = dialog.find('.FilterValueInput').val();
        var message = !c ? 'Please select filter criteria' : value ? '' : c.values ? 'Please choose filter value' : 'Please enter filter value';
        if (message) {
            dialog.find('.FilterMessage').text(FilterControl_tr(message));
            return;
        }
        var edited = { criterion: c.id, match: dialog.find('.FilterMatch').val() == '1', value: value };
        if (index >= 0)
            s.filters[index] = edited;
        else
            s.filters.push(edited);
        $(this).dialog('destroy');
        FilterControl_changed();
    };
    buttons[FilterControl_tr('Cancel')] = function () { $(this).dialog('destroy'); };
    dialog.dialog({ modal: true, width: 520, title: FilterControl_tr(index >= 0 ? 'Edit filter:' : 'Add filter:'), buttons: buttons });
}

function FilterControl_addFilter(criterion, match, value, postBack) {
    FilterControl_state.filters.push({ criterion: criterion, match: match, value: value });
    FilterControl_save();
    FilterControl_render();
    if (postBack)
        FilterControl_state.callbacks.filterUpdated();
}

function FilterControl_init(criteria, callbacks, showFilters, showChartMode, translations) {
    FilterControl_state = FilterControl_load();
    FilterControl_state.criteria = criteria;
    FilterControl_state.callbacks = callbacks;
    FilterControl_state.showFilters = showFilters;
    FilterControl_state.showChartMode = showChartMode;
    FilterControl_state.translations = translations;
    FilterControl_save();
    FilterControl_render();
}
