const pluginId = '690b15d6-5a98-4abb-bf1a-bffaecfc48d5';

function json(path, body) {
    return ApiClient.ajax({
        type: body ? 'POST' : 'GET',
        url: ApiClient.getUrl(path),
        data: body && JSON.stringify(body),
        contentType: 'application/json',
        dataType: 'json'
    });
}

export default function (view) {
    const form = view.querySelector('#MelvoLiaConfigForm');
    const fields = () => form.querySelectorAll('[data-config]');

    function showLogo(custom, version) {
        view.querySelector('#LogoState').textContent = (custom ? 'Uploaded logo' : 'Default logo') + ', version ' + version;
    }

    function load() {
        Dashboard.showLoadingMsg();
        Promise.all([ApiClient.getPluginConfiguration(pluginId), json('MelvoLia/Turnstile')]).then(([config, turnstile]) => {
            for (const field of fields()) {
                if (field.type === 'checkbox') {
                    field.checked = !!config[field.name];
                } else {
                    field.value = config[field.name] ?? '';
                }
            }
            const secretSet = (config.SecretsSet || '').split(',').includes('TurnstileSecretKey');
            view.querySelector('#SecretState').textContent = secretSet ? 'A secret key is set; leave the field blank to keep it.' : 'No secret key is set.';
            view.querySelector('#ClearSecret').checked = false;
            view.querySelector('#TurnstileState').textContent = Object.entries(turnstile).map(([name, on]) => name + ': ' + (on ? 'yes' : 'no')).join(', ');
            showLogo(!!config.LogoFile, config.LogoVersion);
            Dashboard.hideLoadingMsg();
        });
    }

    function upload(dataUrl) {
        json('MelvoLia/Logo', { DataUrl: dataUrl }).then(result => {
            if (result.Ok) {
                showLogo(result.Custom, result.Version);
            } else {
                view.querySelector('#LogoState').textContent = 'Logo refused: ' + result.Error;
            }
        });
    }

    form.addEventListener('submit', e => {
        e.preventDefault();
        Dashboard.showLoadingMsg();
        // The stored configuration is read again so that a logo uploaded meanwhile is kept.
        ApiClient.getPluginConfiguration(pluginId).then(config => {
            for (const field of fields()) {
                config[field.name] = field.type === 'checkbox' ? field.checked : field.value;
            }
            config.SecretsClear = view.querySelector('#ClearSecret').checked ? 'TurnstileSecretKey' : '';
            return ApiClient.updatePluginConfiguration(pluginId, config);
        }).then(result => {
            Dashboard.processPluginConfigurationUpdateResult(result);
            load();
        });
    });

    view.querySelector('#LogoFile').addEventListener('change', e => {
        const reader = new FileReader();
        reader.onload = () => upload(reader.result);
        reader.readAsDataURL(e.target.files[0]);
    });
    view.querySelector('#LogoRemove').addEventListener('click', () => upload(''));
    view.addEventListener('viewshow', load);
}
