using System;
using ElneVik.Models;
using ElneVik.Packet;
using Sockets.Plugin;
using Sockets.Plugin.Abstractions;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ElneVik
{
    /// <summary>
    /// Реализует работу с преобразователем. Подключение, отключение, чтение данных
    /// </summary>
    public interface IFVC
    {
        /// <summary>
        /// Тип преобразователя
        /// </summary>
        FVCtype type { get; }
        /// <summary>
        /// IP адрес преобразователя
        /// </summary>
        string ip { get; }
        /// <summary>
        /// Порт с которым установлено подключение с преобразователем
        /// </summary>
        int port { get; }
        /// <summary>
        /// Определяет, произошла ли инициализация преобразователя после подключения
        /// </summary>
        bool isInit { get; }
        /// <summary>
        /// Определяет, произошло ли подключение к преобразователю
        /// </summary>
        bool isConnect { get; }
        /// <summary>
        /// Преобразователей может производить только одну задачу
        /// </summary>
        FVCprocess process { get; }
        /// <summary>
        /// Представление данных о Setup1 в xml
        /// </summary>
        XDocument Setup1 { get; set; }
        /// <summary>
        /// Представление данных о Setup2 в xml
        /// </summary>
        XDocument Setup2 { get; set; }
        /// <summary>
        /// Объект, отвечающий за отправку / прием данных
        /// </summary>
        Transport Transport { get; set; }
        /// <summary>
        /// Объект параметров LCP
        /// </summary>
        LCPSettings LCPSettings { get; set; }
        /// <summary>
        /// Выбранный setup (1 или 2)
        /// </summary>
        Setup activeSetup { get; }
        /// <summary>
        /// Строковое значение на индикаторе
        /// </summary>
        string value { get; }
        /// <summary>
        /// Тип значения (например: Hz, V)
        /// </summary>
        ElneVik.ValueType valueType { get; }
        /// <summary>
        /// Номер параметра, который выбран
        /// </summary>
        string valueNumber { get; }
        /// <summary>
        /// Коэфициент умножения, для отправки данных
        /// </summary>
        double mux { get; }
        /// <summary>
        /// Определяет, в каком состоянии находится значение в преобразователе. true - редактирование доступно, false - отображение значения(ре)доступно
        /// </summary>
        bool isValueChanging { get; }
        /// <summary>
        /// Состояние меню
        /// </summary>
        Menu menu { get; }
        /// <summary>
        /// Код ошибки при подключении
        /// </summary>
        int errorCode { get; }
        /// <summary>
        /// Специальное сообщение в состоянии StateIndicator::Message
        /// </summary>
        SpecialMessage message { get; }
        /// <summary>
        /// Процент от поворота потенциометра
        /// </summary>
        double potenciometer { get; set; }
        /// <summary>
        /// Movement direction
        /// </summary>
        bool reverse { get; }
        /// <summary>
        /// Состояние(Auto, Run, Stop, Message)
        /// </summary>
        State state { get; }
        /// <summary>
        /// Состояние сообщение (Норма, Ошибка, Перегрев)
        /// </summary>
        AlarmState alarmState { get; }

        /// <summary>
        /// Подключиться к преобразователю.
        /// </summary>
        /// <param name="ip">IP адрес (например 192.168.0.1)</param>
        /// <param name="port">Порт подключения</param>
        /// <returns>Удачно ли подключение</returns>
        Task<bool> Connect(string ip, int port, bool readPotenciometer = true);
        /// <summary>
        /// Проводит инициализацию преобразователя
        /// Connect должен быть true
        /// StopUpdate
        /// </summary>
        /// <returns></returns>
        Task<bool> Init(Models.FVCtype type = FVCtype.Undefined);
        /// <summary>
        /// Останавливает процесс постоянного обновления (чтения значения с индикатора)
        /// </summary>
        /// <returns></returns>
        Task StopUpdate();
        /// <summary>
        /// Отключиться от преобразователя
        /// </summary>
        /// <returns>Удачно ли прошло отключение</returns>
        Task Disconnect();
        /// <summary>
        /// Отправить команду преобразователю
        /// </summary>
        /// <param name="command">Тип команды</param>
        void SendCommand(Command command);
        /// <summary>
        /// Запись параметров 1-2 наборов в преобразователь
        /// </summary>
        /// <param name="cancellationToken">Токен отмены дейсвта</param>
        /// <param name="progress">Информирование о продвижении процесса</param>
        /// <param name="setup1">XML представление 1 набора параметров</param>
        /// <param name="setup2">XML представление 2 набора параметров</param>
        Task WriteParams(CancellationToken cancellationToken, IProgress<int> progress, XDocument setup1, XDocument setup2);
        /// <summary>
        /// Чтение параметров 1-2 наборов из преобразователя
        /// </summary>
        /// <param name="cancellationToken">Токен отмены дейсвта</param>
        /// <param name="progress">Информирование о продвижении процесса</param>
        /// <returns>0-ой элемент списка 1 setup 2-ой 2 setup</returns>
        Task<List<XDocument>> ReadParams(CancellationToken cancellationToken, IProgress<int> progress);
        /// <summary>
        /// Перейти в меню состояния
        /// </summary>
        /// <param name="cancellationToken">Токен отмены действия</param>
        /// <returns></returns>
        Task GoToStatusMenu(CancellationToken cancellationToken);
        // события
        // Подключение к преобразователю
        event EventHandler OnConnect;
        // Инициализация прошла успешно
        event EventHandler OnInit;
        // Завершение связи с преобразователем
        event EventHandler OnDisconnect;
        // Обновлением
        event EventHandler OnUpdate;
        // При инициализации произошла ошибка
        event EventHandler<Events.EventError> OnError;
    }
}
