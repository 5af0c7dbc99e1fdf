function call(action, body) {
    return ApiClient.ajax({
        type: body ? 'POST' : 'GET',
        url: ApiClient.getUrl('MelvoLia/License' + (action ? '/' + action : '')),
        data: body && JSON.stringify(body),
        contentType: 'application/json',
        dataType: 'json'
    });
}

function row(name, value) {
    const tr = document.createElement('tr');
    for (const text of [name, value == null ? '' : String(value)]) {
        const td = document.createElement('td');
        td.textContent = text;
        tr.append(td);
    }
    return tr;
}

export default function (view) {
    function load() {
        call().then(status => {
            view.querySelector('#LicenseStatus').replaceChildren(...Object.entries(status).map(([name, value]) => row(name, value)));
        });
    }

    function show(result) {
        view.querySelector('#LicenseResult').textContent = result.Status + (result.Message ? ': ' + result.Message : '');
        view.querySelector('#LicenseErrors').replaceChildren(...Object.entries(result.Errors || {}).map(([field, messages]) => {
            const li = document.createElement('li');
            li.textContent = field + ': ' + messages.join(', ');
            return li;
        }));
        const checkout = view.querySelector('#LicenseCheckout');
        checkout.hidden = !result.CheckoutUrl;
        checkout.href = result.CheckoutUrl || '';
    }

    for (const form of view.querySelectorAll('form[data-action]')) {
        form.addEventListener('submit', e => {
            e.preventDefault();
            call(form.dataset.action, Object.fromEntries(new FormData(form))).then(result => {
                show(result);
                load();
            });
        });
    }
    view.addEventListener('viewshow', load);
}
