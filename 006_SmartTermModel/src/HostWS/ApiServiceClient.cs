namespace SmartTermModel.HostWS {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ApiServiceClient : System.ServiceModel.ClientBase<IApiService>, IApiService {
        
        public ApiServiceClient() {
        }
        
        public ApiServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ApiServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ApiServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ApiServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string LastError() {
            return base.Channel.LastError();
        }
        
        public System.Collections.Generic.List<Reservation> ReservationsByCheckInDate(string connectionName, string serviceName, string apiKey, System.DateTime checkin) {
            return base.Channel.ReservationsByCheckInDate(connectionName, serviceName, apiKey, checkin);
        }
        
        public System.Collections.Generic.List<Reservation> ReservationsByCheckOutDate(string connectionName, string serviceName, string apiKey, System.DateTime checkout) {
            return base.Channel.ReservationsByCheckOutDate(connectionName, serviceName, apiKey, checkout);
        }
        
        public System.Collections.Generic.List<Reservation> ReservationsInHouse(string connectionName, string serviceName, string apiKey) {
            return base.Channel.ReservationsInHouse(connectionName, serviceName, apiKey);
        }
        
        public System.Collections.Generic.List<Reservation> ReservationByNumber(string connectionName, string serviceName, string apiKey, string reservationNumber) {
            return base.Channel.ReservationByNumber(connectionName, serviceName, apiKey, reservationNumber);
        }
        
        public System.Collections.Generic.List<AccountDetail> GuestAccountDetails(string connectionName, string serviceName, string apiKey, int reservationId, int detailId) {
            return base.Channel.GuestAccountDetails(connectionName, serviceName, apiKey, reservationId, detailId);
        }
        
        public Entity GetEntity(string connectionName, string serviceName, string apiKey, int entityId) {
            return base.Channel.GetEntity(connectionName, serviceName, apiKey, entityId);
        }
        
        public ApiOperationResult MergeEntity(string connectionName, string serviceName, string apiKey, int entityIdKeep, int entityIdDelete) {
            return base.Channel.MergeEntity(connectionName, serviceName, apiKey, entityIdKeep, entityIdDelete);
        }
        
        public DoorLockResult MakeDoorLockKey(string connectionName, string serviceName, string apiKey, DoorLockRequest request) {
            return base.Channel.MakeDoorLockKey(connectionName, serviceName, apiKey, request);
        }
        
        public System.Collections.Generic.List<ImaRecord> IfcGetImaRecords(string connectionName, string serviceName, string apiKey) {
            return base.Channel.IfcGetImaRecords(connectionName, serviceName, apiKey);
        }
        
        public System.Collections.Generic.List<string> IfcGetHotelLicensedModules(string connectionName, string serviceName, string apiKey) {
            return base.Channel.IfcGetHotelLicensedModules(connectionName, serviceName, apiKey);
        }
        
        public System.Collections.Generic.Dictionary<string, string> IfcGetConfiguration(string connectionName, string serviceName, string apiKey, string licenseModule) {
            return base.Channel.IfcGetConfiguration(connectionName, serviceName, apiKey, licenseModule);
        }
        
        public System.Collections.Generic.Dictionary<string, string> IfcGetRoomMapping(string connectionName, string serviceName, string apiKey, string licenseModule) {
            return base.Channel.IfcGetRoomMapping(connectionName, serviceName, apiKey, licenseModule);
        }
        
        public ApiOperationResult IfcPostRequest(string connectionName, string serviceName, string apiKey, string interfaceCode, PostRequest request) {
            return base.Channel.IfcPostRequest(connectionName, serviceName, apiKey, interfaceCode, request);
        }
        
        public ApiOperationResult IfcSetRoomStatus(string connectionName, string serviceName, string apiKey, string interfaceCode, RoomStatusRequest request) {
            return base.Channel.IfcSetRoomStatus(connectionName, serviceName, apiKey, interfaceCode, request);
        }
        
        public ApiOperationResult IfcGetRoomMessage(string connectionName, string serviceName, string apiKey, string interfaceCode, string roomNumber) {
            return base.Channel.IfcGetRoomMessage(connectionName, serviceName, apiKey, interfaceCode, roomNumber);
        }
        
        public ApiOperationResult IfcSetRoomMessageStatus(string connectionName, string serviceName, string apiKey, string interfaceCode, string roomNumber, bool markAsRead) {
            return base.Channel.IfcSetRoomMessageStatus(connectionName, serviceName, apiKey, interfaceCode, roomNumber, markAsRead);
        }
        
        public RoomAcountInfo IfcGetRoomAccount(string connectionName, string serviceName, string apiKey, string interfaceCode, string roomNumber) {
            return base.Channel.IfcGetRoomAccount(connectionName, serviceName, apiKey, interfaceCode, roomNumber);
        }
        
        public ApiOperationResult IfcSetRoomWakeupStatus(string connectionName, string serviceName, string apiKey, string interfaceCode, string roomNumber, WakeupStatusAction data, System.DateTime wakeUpDateTime) {
            return base.Channel.IfcSetRoomWakeupStatus(connectionName, serviceName, apiKey, interfaceCode, roomNumber, data, wakeUpDateTime);
        }
        
        public ApiOperationResult IfcInputCall(string connectionName, string serviceName, string apiKey, string interfaceCode, InputCallRequest data) {
            return base.Channel.IfcInputCall(connectionName, serviceName, apiKey, interfaceCode, data);
        }
        
        public System.Collections.Generic.List<DoorLookPendingRecord> IfcDoorLockPendingRecords(string connectionName, string serviceName, string apiKey, string interfaceCode) {
            return base.Channel.IfcDoorLockPendingRecords(connectionName, serviceName, apiKey, interfaceCode);
        }
        
        public bool IfcDoorLockPendingRecordSetStatus(string connectionName, string serviceName, string apiKey, string interfaceCode, int recordId, bool processed, string room, string rfid) {
            return base.Channel.IfcDoorLockPendingRecordSetStatus(connectionName, serviceName, apiKey, interfaceCode, recordId, processed, room, rfid);
        }
        
        public ApiTestConnectionResult TestConnection(string connectionName, string serviceName, string apiKey) {
            return base.Channel.TestConnection(connectionName, serviceName, apiKey);
        }
        
        public HotelInfo HotelInfo(string connectionName, string serviceName, string apiKey) {
            return base.Channel.HotelInfo(connectionName, serviceName, apiKey);
        }
        
        public System.Collections.Generic.List<ReservationNoteModel> GetReservationNotes(string connectionName, string serviceName, string apiKey, int reservationDetailId) {
            return base.Channel.GetReservationNotes(connectionName, serviceName, apiKey, reservationDetailId);
        }
        
        public bool SaveReservationNote(string connectionName, string serviceName, string apiKey, int reservationDetailId, int noteCategory, int noteId, string noteSubject, string noteText) {
            return base.Channel.SaveReservationNote(connectionName, serviceName, apiKey, reservationDetailId, noteCategory, noteId, noteSubject, noteText);
        }
        
        public System.Collections.Generic.List<Entity> SearchEntity(string connectionName, string serviceName, string apiKey, string searchBy, string searchTerm) {
            return base.Channel.SearchEntity(connectionName, serviceName, apiKey, searchBy, searchTerm);
        }
        
        public bool AddCardToEntity(string connectionName, string serviceName, string apiKey, MembershipCardModel modelObject) {
            return base.Channel.AddCardToEntity(connectionName, serviceName, apiKey, modelObject);
        }
        
        public System.Collections.Generic.List<MembershipCardModel> GetEntityCardsById(string connectionName, string serviceName, string apiKey, int entityId) {
            return base.Channel.GetEntityCardsById(connectionName, serviceName, apiKey, entityId);
        }
        
        public int AddEntity(string connectionName, string serviceName, string apiKey, Entity modelObject) {
            return base.Channel.AddEntity(connectionName, serviceName, apiKey, modelObject);
        }
        
        public System.Collections.Generic.List<ChangedEntity> GetChangedEntities(string connectionName, string serviceName, string apiKey, System.DateTime fromDate, System.DateTime toDate) {
            return base.Channel.GetChangedEntities(connectionName, serviceName, apiKey, fromDate, toDate);
        }
        
        public System.Collections.Generic.List<ChangedReservation> GetChangedReservations(string connectionName, string serviceName, string apiKey, System.DateTime fromDate, System.DateTime toDate) {
            return base.Channel.GetChangedReservations(connectionName, serviceName, apiKey, fromDate, toDate);
        }
        
        public DbuReservationHeader GetReservationHeader(string connectionName, string serviceName, string apiKey, int reservationNumberDetail) {
            return base.Channel.GetReservationHeader(connectionName, serviceName, apiKey, reservationNumberDetail);
        }
        
        public System.Collections.Generic.List<DbuReservationDetail> GetReservationDetails(string connectionName, string serviceName, string apiKey, int reservationNumberDetail) {
            return base.Channel.GetReservationDetails(connectionName, serviceName, apiKey, reservationNumberDetail);
        }
        
        public System.Collections.Generic.List<DbuStatsRevenue> GetStatsRevenue(string connectionName, string serviceName, string apiKey, System.DateTime createdFrom, System.DateTime createdTo, string mode) {
            return base.Channel.GetStatsRevenue(connectionName, serviceName, apiKey, createdFrom, createdTo, mode);
        }
        
        public System.Collections.Generic.List<DbuManagerReportSimple> GetStatsManagerReport(string connectionName, string serviceName, string apiKey, System.DateTime hotelDate) {
            return base.Channel.GetStatsManagerReport(connectionName, serviceName, apiKey, hotelDate);
        }
        
        public System.Collections.Generic.List<ForecastResult> GetAvailability(string connectionName, string serviceName, string apiKey, System.DateTime fromDate, System.DateTime toDate, string roomCategoryCode) {
            return base.Channel.GetAvailability(connectionName, serviceName, apiKey, fromDate, toDate, roomCategoryCode);
        }
        
        public System.Collections.Generic.List<ReceivableRecord> FinData_GetAccountReceivables(string connectionName, string authenticationKey, System.DateTime fromDate, System.DateTime toDate) {
            return base.Channel.FinData_GetAccountReceivables(connectionName, authenticationKey, fromDate, toDate);
        }
        
        public System.Collections.Generic.List<DocumentRecord> FinData_GetPmsInvoices(string connectionName, string authenticationKey, System.DateTime fromDate, System.DateTime toDate) {
            return base.Channel.FinData_GetPmsInvoices(connectionName, authenticationKey, fromDate, toDate);
        }
        
        public System.Collections.Generic.List<DocumentRecord> FinData_GetPmsRevenue(string connectionName, string authenticationKey, System.DateTime fromDate, System.DateTime toDate) {
            return base.Channel.FinData_GetPmsRevenue(connectionName, authenticationKey, fromDate, toDate);
        }
        
        public System.Collections.Generic.List<DocumentRecord> FinData_GetPosInvoices(string connectionName, string authenticationKey, System.DateTime fromDate, System.DateTime toDate) {
            return base.Channel.FinData_GetPosInvoices(connectionName, authenticationKey, fromDate, toDate);
        }
        
        public System.Collections.Generic.List<DocumentRecord> FinData_GetPosTickets(string connectionName, string authenticationKey, System.DateTime fromDate, System.DateTime toDate) {
            return base.Channel.FinData_GetPosTickets(connectionName, authenticationKey, fromDate, toDate);
        }
        
        public AuthenticationData FinData_ServerInfo(string connectionName, string authenticationKey) {
            return base.Channel.FinData_ServerInfo(connectionName, authenticationKey);
        }
        
        public System.Collections.Generic.List<VehiclePlate> GetVehiclePlate(string connectionName, string serviceName, string apiKey, string plateNumber) {
            return base.Channel.GetVehiclePlate(connectionName, serviceName, apiKey, plateNumber);
        }
    }
}
