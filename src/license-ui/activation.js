// The activation page: shows this device's ID, posts the form to the launcher and, once a licence
// is stored, reloads so that the launcher serves the app instead of this page.
var form = document.getElementById('activation-form');
var message = document.getElementById('message');
var messages = {
  INVALID_ACTIVATION_REQUEST: 'أدخل رمز التفعيل واسم المدرسة.',
  ACTIVATION_SERVICE_UNAVAILABLE: 'تعذر الوصول إلى خادم التفعيل. تحقق من الاتصال بالإنترنت ثم حاول مرة أخرى.'
};

fetch('/__license/status').then(function (response) { return response.json(); }).then(function (status) {
  document.getElementById('device-id').textContent = status.deviceId;
});

form.addEventListener('submit', function (event) {
  event.preventDefault();
  var data = {};
  new FormData(form).forEach(function (value, name) { data[name] = value; });
  message.textContent = 'جارٍ التفعيل...';
  fetch('/__license/activate', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(data) })
    .then(function (response) { return response.json(); })
    .then(function (result) {
      if (result.success) { location.reload(); return; }
      message.textContent = messages[result.error] || 'رُفض التفعيل: ' + result.error;
    })
    .catch(function () { message.textContent = messages.ACTIVATION_SERVICE_UNAVAILABLE; });
});
