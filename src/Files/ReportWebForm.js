// The report page's own script. Mono's TreeView posts back 'sel|<position>' and renders no node values, so the
// markup lists them in MyTreeView_Values (value: position); Mono's AJAX script finds update panels by client IDs
// that it derives from their unique IDs, which misses the panels of static IDs.
var MyTreeView_Values = {};

function MyTreeView_SelectNodeByData(treeId, uid, postBack) {
    var position = null;
    for (var value in MyTreeView_Values)
        if ((';' + value + ';').indexOf(';' + uid + ';') != -1)
            position = MyTreeView_Values[value];
    var tree = document.getElementById(treeId) || document.getElementById('ctl00_' + treeId);
    if (position == null || !tree)
        return;
    if (postBack) {
        __doPostBack(tree.id.replace(/_/g, '$'), 'sel|' + position);
        return;
    }
    $(tree).find('a').removeClass('SelectedNode');
    $('#' + tree.id + '_' + position.split('_')[0]).show();
    $('#' + tree.id + '_' + position + '_txt').addClass('SelectedNode');
}

$(function () {
    if (typeof (Sys) === 'undefined' || !Sys.WebForms)
        return;
    var prm = Sys.WebForms.PageRequestManager.getInstance();
    var uniqueIDToClientID = prm._uniqueIDToClientID;
    prm._uniqueIDToClientID = function (uniqueID) {
        var clientID = uniqueIDToClientID.call(prm, uniqueID);
        var staticID = uniqueID.substr(uniqueID.lastIndexOf('$') + 1);
        return !document.getElementById(clientID) && document.getElementById(staticID) ? staticID : clientID;
    };
    // a section chosen in the tree updates the report alone: show the choice in the tree
    var treeChoice = null;
    prm.add_beginRequest(function () {
        var tree = document.getElementById('ctl00_mainContentPlaceHolder_contentsTreeView');
        var argument = theForm.__EVENTARGUMENT.value;
        treeChoice = tree && theForm.__EVENTTARGET.value == tree.id.replace(/_/g, '$') && argument.indexOf('sel|') == 0 ? argument.substr(4) : null;
    });
    prm.add_pageLoaded(function (sender, args) {
        if (treeChoice) {
            var tree = $('#ctl00_mainContentPlaceHolder_contentsTreeView');
            var position = treeChoice.indexOf('_') == -1 ? treeChoice + '_0' : treeChoice;
            tree.find('a').removeClass('SelectedNode');
            tree.find('span[id]').filter(function () { return /_\d+$/.test(this.id); }).hide();
            $('#' + tree.attr('id') + '_' + position.split('_')[0]).show();
            $('#' + tree.attr('id') + '_' + position + '_txt').addClass('SelectedNode');
            treeChoice = null;
        }
        for (var i = 0; i < prm._updatePanelIDs.length; i++)
            prm._updatePanelClientIDs[i] = prm._uniqueIDToClientID(prm._updatePanelIDs[i]);
        // "Scroll-<element id>$<its offset from the top of the window>": keep that element where it was on screen
        var item = args.get_dataItems()['reportUpdatePanel'];
        if (!item || item.indexOf('Scroll-') != 0 || item == 'Scroll-None')
            return;
        var i = item.lastIndexOf('$');
        var element = document.getElementById(item.substring('Scroll-'.length, i));
        if (element)
            window.scrollTo(0, $(element).offset().top - parseFloat(item.substring(i + 1)));
    });
});
